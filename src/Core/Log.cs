namespace Teltalin.Core;

/// <summary>Denník aplikácie v %AppData%\Teltalin\teltalin.log.</summary>
public static class Log
{
    public static readonly string FilePath = Path.Combine(AppSettings.Dir, "teltalin.log");
    private static readonly object Sync = new();

    public static void Info(string text) => Write("INFO", text);

    public static void Warn(string text) => Write("WARN", text);

    public static void Error(string text, Exception? exception = null) =>
        Write("ERROR", exception == null ? text : $"{text}: {exception}");

    private static void Write(string level, string text)
    {
        // Logging must never take the app down, so every failure is swallowed.
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppSettings.Dir);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
