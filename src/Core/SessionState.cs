/*
 * Persists session flags to state.json in the settings directory, so the next start can tell
 * whether the previous run ended cleanly and whether a check-out is pending. Load and Save share
 * one lock and log errors instead of throwing.
 */
namespace Teltalin.Core;

using System.Text.Json;

/// <summary>
/// Stav odchodu / pádu aplikácie uložený medzi spusteniami (vrátane čakajúceho odchodu).
/// </summary>
public sealed class SessionState
{
    public bool CleanExit { get; set; } = true;

    public DateTime? LastAlive { get; set; }

    public DateTime? PendingCheckOutAt { get; set; }

    public List<string> PendingCheckOutTypes { get; set; } = [];

    private static readonly string FilePath = Path.Combine(AppSettings.Dir, "state.json");
    private static readonly object Sync = new();

    public static SessionState Load()
    {
        try
        {
            lock (Sync)
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(FilePath)) ?? new SessionState();
            }
        }
        catch (Exception ex) { Log.Error("Stav aplikácie sa nepodarilo načítať", ex); }
        // A missing or unreadable file yields a fresh state with CleanExit set to true.
        return new SessionState();
    }

    public void Save()
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppSettings.Dir);
                var tmp = FilePath + ".tmp";
                // Writing to a temporary file and then moving it over the target keeps a partial
                // write from replacing the existing state.
                File.WriteAllText(tmp, JsonSerializer.Serialize(this));
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception ex) { Log.Error("Stav aplikácie sa nepodarilo uložiť", ex); }
    }
}
