using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace Teltalin.Core;

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Installing,
    Failed
}

/// <summary>
/// Keeps the app current. Checks the update server shortly after start and every few
/// hours; when a new build is found it is downloaded quietly and verified. It is installed
/// when the person chooses to update, or at once when automatic updates are on, the window
/// is not in front of the person and no attendance event is in flight.
/// </summary>
public sealed class UpdateService : ObservableObject
{
    private static UpdateService? _instance;
    public static UpdateService Instance => _instance ??= new UpdateService();

    // ---- version identity -------------------------------------------------

    /// <summary>The version printed to the user; the revision is shown only when it is not zero.</summary>
    public static string CurrentText => Format(Current);

    /// <summary>
    /// Normalized like parsed versions, so comparisons and the four-part Format never meet an
    /// undefined part.
    /// </summary>
    public static Version Current { get; } =
        Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0));

    // ---- live state for the Settings page ---------------------------------

    private UpdateState _state = UpdateState.Idle;
    public UpdateState State
    {
        get => _state;
        private set { if (Set(ref _state, value)) OnPropertyChanged(nameof(IsUpdateAvailable)); }
    }

    public bool IsUpdateAvailable => State is UpdateState.Ready or UpdateState.Downloading
                                              or UpdateState.Installing;

    private Version? _available;
    public Version? Available
    {
        get => _available;
        private set { Set(ref _available, value); OnPropertyChanged(nameof(AvailableText)); }
    }
    public string? AvailableText => _available is null ? null : Format(_available);

    private string? _notes;
    public string? Notes { get => _notes; private set => Set(ref _notes, value); }

    private string? _error;
    public string? Error { get => _error; private set => Set(ref _error, value); }

    private int _progress;
    public int Progress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>True when the main window is in front of the person. An update that needed
    /// a shutdown must never appear on top of them.</summary>
    public Func<bool>? IsWindowVisible { get; set; }

    /// <summary>Called when an installed update should take over: close cleanly so the
    /// installer can replace files without holding the app window hostage.</summary>
    public Action? ExitForUpdate { get; set; }

    /// <summary>Raised once a new build is downloaded and waits to be installed, so the window can show a banner.</summary>
    public event Action<string>? UpdateReady;

    // ---- lifecycle --------------------------------------------------------

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly DispatcherTimer _timer = new();

    private string? _installerPath;
    private string? _sha256;
    private bool _running;

    private UpdateService()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Teltalin-Windows/" + CurrentText);
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // The first tick comes after FirstCheckDelay. It then switches the interval, so later
        // checks run every CheckInterval.
        _timer.Tick += async (_, _) => { _timer.Interval = CheckInterval; await CheckAsync(manual: false); };
    }

    public void Start()
    {
        CleanupOldInstallers();
        _timer.Interval = FirstCheckDelay;
        _timer.Start();
    }

    /// <summary>Checks for a new version; with <paramref name="manual"/> the result is
    /// shown even when nothing is found.</summary>
    public async Task CheckAsync(bool manual)
    {
        // Stops a timer tick and a manual check from overlapping; the flag is cleared in finally.
        if (_running) return;
        _running = true;
        Error = null;
        // An automatic check keeps an existing Ready state, so the banner and IsUpdateAvailable
        // are not cleared during the check.
        if (manual || State != UpdateState.Ready) State = UpdateState.Checking;
        try
        {
            var info = await FetchVersionAsync();
            if (info is null) { State = UpdateState.Failed; Error = "Súbor s verziou sa nepodarilo načítať."; return; }

            var (version, hash, notes) = info.Value;
            if (version <= Current)
            {
                Available = null;
                State = UpdateState.UpToDate;
                return;
            }

            Available = version;
            Notes = notes;
            _sha256 = hash;
            Log.Info($"Dostupná nová verzia {Format(version)} (aktuálna {CurrentText})");

            if (!await DownloadAsync(version)) return;
            State = UpdateState.Ready;

            // With no IsWindowVisible delegate the window counts as hidden, so an automatic
            // install may proceed.
            var visible = IsWindowVisible?.Invoke() == true;
            if (AppSettings.Current.AutoUpdate && !visible && !AttendanceService.Instance.IsBusy)
                Install();
            else
                UpdateReady?.Invoke(Format(version));
        }
        catch (Exception exc)
        {
            Log.Error("Kontrola aktualizácií", exc);
            State = UpdateState.Failed;
            Error = "Kontrola aktualizácií zlyhala.";
        }
        finally { _running = false; }
    }

    private async Task<(Version version, string? hash, string? notes)?> FetchVersionAsync()
    {
        // The tick value makes every request URL unique, so no cache on the way can return an old
        // file.
        var url = $"{AppSettings.Current.UpdateUrl.TrimEnd('/')}/version.txt?t={DateTime.UtcNow.Ticks}";
        // Caps the version file at 15 seconds, far below the client's 10-minute timeout kept for
        // installer downloads.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await _http.GetAsync(url, cts.Token);
        if (!response.IsSuccessStatusCode) { Log.Warn($"version.txt: HTTP {(int)response.StatusCode}"); return null; }
        var text = await response.Content.ReadAsStringAsync(cts.Token);

        var lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim()).ToList();
        // First line is the version, remaining lines are either "sha256=..." or release notes.
        if (lines.Count == 0 || !TryParse(lines[0], out var version)) return null;
        string? hash = null;
        var notes = new List<string>();
        foreach (var line in lines.Skip(1))
        {
            // Substring(7) drops the "sha256=" prefix. If several such lines exist, the last one
            // wins.
            if (line.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase)) hash = line.Substring(7).Trim();
            else notes.Add(line);
        }
        return (version, hash, string.Join(Environment.NewLine, notes).Trim() is { Length: > 0 } n ? n : null);
    }

    /// <summary>Downloads and verifies the installer. Returns false on any failure - the
    /// current install keeps running and the next check tries again.</summary>
    private async Task<bool> DownloadAsync(Version version)
    {
        Directory.CreateDirectory(UpdatesDir);
        var target = Path.Combine(UpdatesDir, $"teltalin-{Format(version)}.exe");
        // An installer already downloaded for this version that still verifies is reused without
        // downloading again.
        if (File.Exists(target) && await VerifyAsync(target)) { _installerPath = target; return true; }

        State = UpdateState.Downloading;
        Progress = 0;
        // Writing to a .part file keeps a half-finished download from ever carrying the final
        // installer name.
        var tmp = target + ".part";
        var url = $"{AppSettings.Current.UpdateUrl.TrimEnd('/')}/teltalin.exe?v={Format(version)}";

        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            if (!response.IsSuccessStatusCode)
            { Fail($"Inštalátor sa nepodarilo stiahnuť (HTTP {(int)response.StatusCode})."); return false; }

            var total = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(tmp);
            var buffer = new byte[80 * 1024];
            long read = 0;
            int n;
            while ((n = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                // Example: 5 MiB read of 20 MiB gives 25. Without a Content-Length the value stays
                // 0 until it is set to 100 after verification.
                if (total > 0) Progress = (int)(read * 100 / total);
            }
        }

        // Runs after the using block has closed both streams, so the file is complete and not held
        // open for Delete or Move.
        if (!await VerifyAsync(tmp))
        {
            File.Delete(tmp);
            Fail("Stiahnutý inštalátor je poškodený. Skúsi sa to znova neskôr.");
            return false;
        }
        File.Move(tmp, target, overwrite: true);
        _installerPath = target;
        Progress = 100;
        Log.Info($"Aktualizácia {Format(version)} stiahnutá");
        return true;
    }

    private async Task<bool> VerifyAsync(string path)
    {
        var info = new FileInfo(path);
        // A file under 1 MiB is not accepted as an installer.
        if (!info.Exists || info.Length < 1 * 1024 * 1024) return false;
        await using var stream = File.OpenRead(path);

        // The download must be a real Windows program, not an error page the web server returned.
        var header = new byte[2];
        if (await stream.ReadAsync(header) != 2 || header[0] != (byte)'M' || header[1] != (byte)'Z') return false;

        if (string.IsNullOrEmpty(_sha256)) return true;   // nothing to check against
        // Rewinds after the MZ header read so the hash covers the whole file.
        stream.Position = 0;
        // ToHexString gives upper-case hex; the compare ignores case so a lower-case published
        // hash still matches.
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return string.Equals(digest, _sha256, StringComparison.OrdinalIgnoreCase);
    }

    // ---- installing -------------------------------------------------------

    public void Install()
    {
        // Skips when no installer is on disk or one is already launching, so repeated calls start
        // only one installer.
        if (_installerPath is null || !File.Exists(_installerPath) || State == UpdateState.Installing) return;
        try
        {
            State = UpdateState.Installing;
            Log.Info($"Inštalácia aktualizácie {AvailableText}");
            // VERYSILENT = no wizard, no reboot prompt; the installer closes the old app itself.
            Process.Start(new ProcessStartInfo(_installerPath,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
            ExitForUpdate?.Invoke();
        }
        catch (Exception exc)
        {
            Log.Error("Spustenie inštalátora", exc);
            Fail("Inštalátor sa nepodarilo spustiť.");
        }
    }

    private void Fail(string message)
    {
        Log.Warn(message);
        Error = message;
        State = UpdateState.Failed;
    }

    private static void CleanupOldInstallers()
    {
        try
        {
            if (!Directory.Exists(UpdatesDir)) return;
            foreach (var file in Directory.GetFiles(UpdatesDir))
            {
                // Only files named for a version newer than Current survive. A leftover .part of
                // such a version stays too, because its name reduces to the same version.
                // Everything else is deleted, including files with unparsable names.
                if (TryParse(Path.GetFileNameWithoutExtension(file).Replace("teltalin-", "").Replace(".exe", ""),
                             out var v) && v > Current) continue;
                File.Delete(file);
            }
        }
        catch { }
    }

    private static readonly string UpdatesDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teltalin", "Updates");

    // ---- version helpers --------------------------------------------------

    /// <summary>Accepts either four parts (1.5.0.1) or the shorthand three (1.5.0).</summary>
    private static bool TryParse(string text, out Version version)
    {
        // A leading v or V is accepted, as in v1.5.0. On failure the out value is 0.0.
        var ok = Version.TryParse(text.Trim().TrimStart('v', 'V'), out var parsed);
        version = ok ? Normalize(parsed!) : new Version();
        return ok;
    }

    /// <summary>
    /// Version stores missing parts as -1, which compares lower than 0, so 1.5.0 would rank below
    /// 1.5.0.0. Turning them into 0 makes the two equal.
    /// </summary>
    private static Version Normalize(Version v)
        => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string Format(Version v) => v.Revision > 0 ? v.ToString(4) : v.ToString(3);
}
