// Stand-in for the Windows location device (Windows.Devices.Geolocation), compiled by the tests
// only: the members LocationProvider calls. A test sets the access answer and the position.
namespace Windows.Devices.Geolocation;

public enum GeolocationAccessStatus
{
    Unspecified,
    Allowed,
    Denied
}

public enum PositionAccuracy
{
    Default,
    High
}

public struct BasicGeoposition
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public sealed class Geopoint(BasicGeoposition position)
{
    public BasicGeoposition Position { get; } = position;
}

public sealed class Geocoordinate(Geopoint point)
{
    public Geopoint Point { get; } = point;
}

public sealed class Geoposition(Geocoordinate coordinate)
{
    public Geocoordinate Coordinate { get; } = coordinate;
}

/// <summary>The shape of a WinRT async operation: awaited through AsTask.</summary>
public sealed class GeoOperation<T>(Func<T> run)
{
    public Task<T> AsTask() => Task.Run(run);
}

public sealed class Geolocator
{
    /// <summary>What the system answers when the app asks for location access.</summary>
    public static GeolocationAccessStatus Access { get; set; } = GeolocationAccessStatus.Allowed;

    /// <summary>The device's fix; null means the device finds none.</summary>
    public static BasicGeoposition? Position { get; set; }

    public PositionAccuracy DesiredAccuracy { get; set; }

    public static Task<GeolocationAccessStatus> RequestAccessAsync() => Task.FromResult(Access);

    public GeoOperation<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout) => new(() =>
        Position is { } p
            ? new Geoposition(new Geocoordinate(new Geopoint(p)))
            : throw new TimeoutException("Poloha nie je k dispozícii."));
}
