/*
 * Holds one process-wide set of user settings in a JSON file under the roaming application data
 * folder. Load replaces Current. If the file cannot be read, Load falls back to defaults, keeps a
 * ".bad" copy and salvages the device id. It then makes sure a device id exists and clamps
 * LockGraceMinutes. Save writes the instance through a temporary file and logs failures instead of
 * throwing.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Teltalin.Core;

/// <summary>Lokálne nastavenia appky v
/// %AppData%\Teltalin\settings.json.</summary>
public sealed class AppSettings
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Teltalin");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>Načítanie je vedome tolerantné: znesie komentáre aj zabudnutú
    /// čiarku na konci. Zápis ďalej píše striktný JSON.</summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Holds defaults until Load assigns a new instance, so references taken before Load keep the
    /// old object.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();

    /// <summary>
    /// Empty until Load generates and saves a GUID.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "https://api.timeclock.example";
    public string UpdateUrl { get; set; } = "https://timeclock.example/files/update/";
    public bool AutoUpdate { get; set; } = true;
    public string Theme { get; set; } = "system";
    /// <summary>
    /// Clamped to 0–240 only in Load, e.g. 500 becomes 240 and -5 becomes 0; the setter itself does
    /// not limit it.
    /// </summary>
    public int LockGraceMinutes { get; set; } = 15;
    public bool AutoOnlyOnWorkdays { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;

    public bool AutoCheckInOnLogon { get; set; }
    public bool AutoCheckInOnResume { get; set; }
    public bool AutoCheckInOnUnlock { get; set; }
    public bool AutoCheckOutOnSleep { get; set; }

    public bool AutoCheckOutOnShutdown { get; set; }
    public bool AutoCheckOutOnLock { get; set; }

    /// <summary>
    /// Derived flags are excluded from the file so they are never read back as stored values.
    /// </summary>
    [JsonIgnore]
    public bool AnyAutoCheckIn => AutoCheckInOnLogon || AutoCheckInOnResume || AutoCheckInOnUnlock;
    [JsonIgnore]
    public bool AnyAutoCheckOut => AutoCheckOutOnSleep || AutoCheckOutOnShutdown || AutoCheckOutOnLock;

    public bool TrayHintShown { get; set; }

    /// <summary>Zapamätaná pozícia a šírka/výška okna.</summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }

    public static void Load()
    {
        string? raw = null;
        try
        {
            // With no file, Current stays as it is, which on first start means the defaults.
            if (File.Exists(FilePath))
            {
                raw = File.ReadAllText(FilePath);
                // A file containing the JSON literal null also yields defaults.
                Current = JsonSerializer.Deserialize<AppSettings>(raw, ReadOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Nastavenia sa nepodarilo načítať - použijú sa predvolené", ex);
            Current = new AppSettings();
            // Keeps the unreadable file for inspection; a failing copy is ignored so Load can go
            // on.
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); } catch { }
            // Z poškodeného súboru sa zachráni aspoň DeviceId.
            var m = raw is null ? null
                : Regex.Match(raw, "\"DeviceId\"\\s*:\\s*\"([^\"]+)\"");
            // raw is null when the read itself failed, so nothing is salvaged; otherwise the first
            // quoted non-empty DeviceId value is kept.
            if (m is { Success: true }) Current.DeviceId = m.Groups[1].Value;
        }
        if (string.IsNullOrWhiteSpace(Current.DeviceId))
        {
            // Saved at once so the same id is reused on the next start.
            Current.DeviceId = Guid.NewGuid().ToString();
            Current.Save();
        }
        Current.LockGraceMinutes = Math.Clamp(Current.LockGraceMinutes, 0, 240);
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Writing to a temporary file and then moving it replaces settings.json whole, so a
            // failed write leaves the previous file in place.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Nastavenia sa nepodarilo uložiť", ex); }
    }
}
