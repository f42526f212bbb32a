/*
 * Gets the device position through the Windows geolocation API and remembers the last fix along
 * with the time it was taken. GetAsync returns either a point or a user-facing error message. On
 * any exception it falls back to the cached fix if that fix is under 12 hours old.
 */
namespace Teltalin.Core;

using Windows.Devices.Geolocation;

public static class LocationProvider
{
    /// <summary>
    /// Shared by GetAsync and Cached, and written only after a successful fix.
    /// </summary>
    private static GeoPoint? _last;
    private static DateTime _lastAt;

    public static async Task<(GeoPoint? Location, string? Error)> GetAsync(TimeSpan timeout)
    {
        try
        {
            var status = await Geolocator.RequestAccessAsync();
            if (status != GeolocationAccessStatus.Allowed)
            {
                return (null, "Prístup k polohe je v systéme Windows zakázaný. " +
                              "Povoľte ho v Nastavenia → Ochrana osobných údajov → Poloha.");
            }

            var locator = new Geolocator { DesiredAccuracy = PositionAccuracy.Default };
            // Accepts a stored position up to two minutes old, while the caller's timeout limits
            // how long to wait for a new one.
            var pos = await locator.GetGeopositionAsync(TimeSpan.FromMinutes(2), timeout)
                .AsTask().ConfigureAwait(false);

            var p = pos.Coordinate.Point.Position;
            _last = GeoPoint.From(p.Latitude, p.Longitude);
            _lastAt = DateTime.Now;
            return (_last, null);
        }
        catch (Exception ex)
        {
            Log.Warn("Polohu sa nepodarilo zistiť: " + ex.Message);
            var cached = Cached;
            if (cached != null) return (cached, null);
            return (null, "Polohu sa nepodarilo zistiť. Skontrolujte, či je v systéme Windows zapnutá polohová služba.");
        }
    }

    /// <summary>Posledná poloha — len ak je naozaj nedávna. Slúži na opakované odosielanie živej polohy.</summary>
    public static GeoPoint? Cached =>
        _last != null && DateTime.Now - _lastAt < TimeSpan.FromHours(12) ? _last : null;
}
