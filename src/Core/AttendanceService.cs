using System.Collections.ObjectModel;

namespace Teltalin.Core;

/// <summary>
/// Stav zamestnanca na serveri a zápis dochádzky: ručný z domovskej stránky aj automatický
/// pri prihlásení, prebudení, odomknutí, uspaní, zamknutí a vypnutí PC.
/// </summary>
public sealed class AttendanceService : ObservableObject
{
    private static AttendanceService? _instance;
    public static AttendanceService Instance => _instance ??= new AttendanceService();

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan OfflineRetry = TimeSpan.FromSeconds(30);
    /// <summary>Sleep and session end give the app only a few seconds.</summary>
    private static readonly TimeSpan QuickTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan LocationTimeout = TimeSpan.FromSeconds(15);

    private readonly SessionState _session = SessionState.Load();
    private CancellationTokenSource? _lockCheckOut;
    private DateTime? _lockedAt;
    private int _sendingPending;

    private AttendanceService()
    {
        Api = new ApiClient(AppSettings.Current.ApiBaseUrl);
    }

    public ApiClient Api { get; }

    public string DeviceTitle => Environment.MachineName;

    public event Action<string, string, NotifyKind>? Notified;

    private AppState _state = AppState.Starting;
    public AppState State { get => _state; private set => Set(ref _state, value); }

    private DateTime? _lastSync;
    public DateTime? LastSync { get => _lastSync; private set => Set(ref _lastSync, value); }

    private Employee? _employee;
    public Employee? Employee { get => _employee; private set => Set(ref _employee, value); }

    private Employer? _employer;
    public Employer? Employer { get => _employer; private set => Set(ref _employer, value); }

    private bool _isCheckedIn;
    public bool IsCheckedIn { get => _isCheckedIn; private set => Set(ref _isCheckedIn, value); }

    private bool _isCheckedInWorkplace;
    public bool IsCheckedInWorkplace { get => _isCheckedInWorkplace; private set => Set(ref _isCheckedInWorkplace, value); }

    /// <summary>Local start of the open day segment.</summary>
    private DateTime? _checkedInSince;
    public DateTime? CheckedInSince { get => _checkedInSince; private set => Set(ref _checkedInSince, value); }

    private List<Segment> _todaySegments = [];
    public List<Segment> TodaySegments
    {
        get => _todaySegments;
        private set { if (Set(ref _todaySegments, value)) OnPropertyChanged(nameof(WorkedToday)); }
    }

    /// <summary>Day segments only; workplace segments lie inside them. An open one runs until now.</summary>
    public TimeSpan WorkedToday => TimeSpan.FromTicks(TodaySegments
        .Where(s => s.Type == "day" && s.From != null)
        .Sum(s => Math.Max(0, ((s.To?.ToUniversalTime() ?? DateTime.UtcNow) - s.From!.Value.ToUniversalTime()).Ticks)));

    public ObservableCollection<Project> Projects { get; } = [];

    /// <summary>The project chosen on the home page, sent with the day check-out.</summary>
    private string? _selectedProjectId;
    public string? SelectedProjectId { get => _selectedProjectId; set => Set(ref _selectedProjectId, value); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    /// <summary>Automatic check-ins with AutoOnlyOnWorkdays happen Monday to Friday only.</summary>
    public static bool IsWorkday(DateTime day) => day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    // ---- start and refresh --------------------------------------------------

    /// <summary>Called once on the UI thread, so the loop's continuations return to it.</summary>
    public void Start(bool autostart)
    {
        var uncleanLastAlive = _session.CleanExit ? null : _session.LastAlive;
        _session.CleanExit = false;
        _session.LastAlive = DateTime.Now;
        _session.Save();
        _ = RunAsync(autostart, uncleanLastAlive);
    }

    private async Task RunAsync(bool autostart, DateTime? uncleanLastAlive)
    {
        var settings = AppSettings.Current;
        // Right after logon the network is often not up yet; a check-in then would be lost.
        if (autostart && settings.AutoCheckInOnLogon)
        {
            for (var i = 0; i < 24 && !await Api.PingAsync(); i++) await Task.Delay(TimeSpan.FromSeconds(5));
        }
        await RefreshAsync();

        // The PC went off without a clean session end (power loss, crash): the last moment the
        // app was alive before this boot is the best guess of the departure.
        var bootedAt = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        if (uncleanLastAlive is { } lastAlive && lastAlive < bootedAt && settings.AutoCheckOutOnShutdown
            && IsCheckedIn && CheckedInSince < lastAlive)
        {
            await AutoCheckOutAsync(lastAlive, "Odchod pri vypnutí PC");
        }

        if (autostart) await AutoCheckInAsync(settings.AutoCheckInOnLogon, "Príchod po prihlásení do Windows");

        while (true)
        {
            await Task.Delay(State == AppState.Offline ? OfflineRetry : RefreshInterval);
            _session.LastAlive = DateTime.Now;
            _session.Save();
            await RefreshAsync();
        }
    }

    public async Task RefreshAsync()
    {
        var result = await Api.GetStatusAsync(AppSettings.Current.DeviceId);
        if (result is { Ok: true, Value: { } status })
        {
            // HomeView redraws on the changes below and shows the project choice only when the
            // list is there, so the projects are loaded first.
            if (status.Employee is { } employee) await LoadProjectsAsync(employee);
            Employee = status.Employee;
            Employer = status.Employer;
            IsCheckedIn = status.IsCheckedIn;
            IsCheckedInWorkplace = status.IsCheckedInWorkplace;
            TodaySegments = status.TodayAttendance?.Segments ?? [];
            CheckedInSince = IsCheckedIn
                ? TodaySegments.LastOrDefault(s => s.Type == "day" && s.To == null)?.From?.ToLocalTime()
                : null;
            LastSync = DateTime.Now;
            State = AppState.Ready;
            // A check-out sent late changes the status, so it is read again.
            if (status.Employee is { } known && await SendPendingAsync(known.Id)) await RefreshAsync();
        }
        else if (result.Status == ApiStatus.NotFound)
        {
            Employee = null;
            IsCheckedIn = IsCheckedInWorkplace = false;
            TodaySegments = [];
            State = AppState.NotRegistered;
        }
        else
        {
            // What was known stays shown; the loop tries again sooner.
            State = AppState.Offline;
        }
    }

    private async Task LoadProjectsAsync(Employee employee)
    {
        if (!employee.ProjectsEnabled)
        {
            Projects.Clear();
            return;
        }
        var result = await Api.GetProjectsAsync(employee.Id);
        if (!result.Ok || result.Value is not { } projects) return;
        // Rebuilding the list clears the combo's choice, so it happens only on a real change.
        if (projects.Select(p => p.Id).SequenceEqual(Projects.Select(p => p.Id))) return;
        Projects.Clear();
        foreach (var project in projects) Projects.Add(project);
    }

    public async Task<(bool Ok, string? Message)> RegisterAsync(string code)
    {
        var result = await Api.RegisterDeviceAsync(AppSettings.Current.DeviceId, code, DeviceTitle);
        if (!result.Ok) return (false, result.Message);
        await RefreshAsync();
        return (true, null);
    }

    // ---- manual -------------------------------------------------------------

    /// <summary>Checks in or out by the current state; "day" or "workplace".</summary>
    public async Task<(bool Ok, string? Error)> ToggleAsync(string type, string? note)
    {
        if (Employee is not { } employee || IsBusy) return (false, null);
        var checkOut = type == "workplace" ? IsCheckedInWorkplace : IsCheckedIn;
        IsBusy = true;
        try
        {
            var (location, error) = await LocationForAsync(employee);
            if (error != null) return (false, error);

            var request = new CheckRequest(employee.Id, type) { Location = location, Note = note };
            ApiResult<System.Text.Json.Nodes.JsonNode> result;
            if (!checkOut)
            {
                result = await Api.CheckInAsync(request);
            }
            else
            {
                if (type == "day" && IsCheckedInWorkplace)
                {
                    // The day cannot end while the workplace segment inside it is still open.
                    var workplace = await Api.CheckOutAsync(request with { Type = "workplace", Note = null });
                    if (!workplace.Ok && workplace.Status != ApiStatus.Conflict) return (false, workplace.Message);
                }
                result = await Api.CheckOutAsync(type == "day" ? request with { ProjectId = SelectedProjectId } : request);
            }
            if (!result.Ok) return (false, result.Message ?? "Záznam sa nepodarilo uložiť.");
            Log.Info($"{(checkOut ? "Odchod" : "Príchod")} ({type}) zaznamenaný ručne");
        }
        finally
        {
            IsBusy = false;
        }
        await RefreshAsync();
        return (true, null);
    }

    // ---- automatic ----------------------------------------------------------

    public Task OnResume() =>
        AutoCheckInAsync(AppSettings.Current.AutoCheckInOnResume, "Príchod po prebudení zo spánku");

    public void OnSuspend()
    {
        if (AppSettings.Current.AutoCheckOutOnSleep) CheckOutBeforeReturn("Odchod pri uspaní PC");
    }

    public async Task OnLock()
    {
        var lockedAt = DateTime.Now;
        _lockedAt = lockedAt;
        var settings = AppSettings.Current;
        if (!settings.AutoCheckOutOnLock) return;

        _lockCheckOut?.Cancel();
        var cts = _lockCheckOut = new CancellationTokenSource();
        try
        {
            // A short lock is a break, not a departure; an unlock within the grace cancels it.
            await Task.Delay(TimeSpan.FromMinutes(settings.LockGraceMinutes), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (_lockCheckOut == cts) _lockCheckOut = null;
        await AutoCheckOutAsync(lockedAt, "Odchod pri zamknutí PC");
    }

    public async Task OnUnlock()
    {
        _lockCheckOut?.Cancel();
        _lockCheckOut = null;
        var lockedAt = _lockedAt;
        _lockedAt = null;
        var settings = AppSettings.Current;
        // Coming back from a lock shorter than the grace is no new arrival.
        if (lockedAt is { } at && DateTime.Now - at < TimeSpan.FromMinutes(settings.LockGraceMinutes)) return;
        await AutoCheckInAsync(settings.AutoCheckInOnUnlock, "Príchod po odomknutí PC");
    }

    public void OnSessionEnding()
    {
        if (AppSettings.Current.AutoCheckOutOnShutdown) CheckOutBeforeReturn("Odchod pri vypnutí / odhlásení");
        Shutdown();
    }

    public void Shutdown()
    {
        _lockCheckOut?.Cancel();
        _session.CleanExit = true;
        _session.LastAlive = DateTime.Now;
        _session.Save();
    }

    private async Task AutoCheckInAsync(bool enabled, string what)
    {
        if (!enabled || (AppSettings.Current.AutoOnlyOnWorkdays && !IsWorkday(DateTime.Today))) return;
        // The state may be hours old after sleep or a lock; a pending check-out goes first too.
        await RefreshAsync();
        if (State != AppState.Ready || Employee is not { } employee || IsCheckedIn) return;

        IsBusy = true;
        try
        {
            var (location, error) = await LocationForAsync(employee);
            if (error != null)
            {
                Notify("Príchod sa nepodarilo zaznamenať", error, NotifyKind.Error);
                return;
            }
            var result = await Api.CheckInAsync(new CheckRequest(employee.Id) { Location = location, Auto = true });
            if (result.Ok) Notify("Príchod zaznamenaný", $"{what} o {DateTime.Now:H:mm}.", NotifyKind.Success);
            else Notify("Príchod sa nepodarilo zaznamenať", result.Message ?? what, NotifyKind.Error);
        }
        finally
        {
            IsBusy = false;
        }
        await RefreshAsync();
    }

    /// <summary>The position only for an employee who must send it; else neither.</summary>
    private static async Task<(GeoPoint? Location, string? Error)> LocationForAsync(Employee employee) =>
        employee.RequireLocationForAttendance ? await LocationProvider.GetAsync(LocationTimeout) : (null, null);

    private async Task AutoCheckOutAsync(DateTime at, string what)
    {
        if (Employee is not { } employee || !IsCheckedIn) return;
        IsBusy = true;
        try
        {
            ReportCheckOut(await SendCheckOutsAsync(employee.Id, OpenTypes(), at), at, what);
        }
        finally
        {
            IsBusy = false;
        }
        await RefreshAsync();
    }

    /// <summary>
    /// For sleep and session end: the caller blocks the UI thread until this returns, so the
    /// requests run off it and never resume on it.
    /// </summary>
    private void CheckOutBeforeReturn(string what)
    {
        if (Employee is not { } employee || !IsCheckedIn) return;
        var at = DateTime.Now;
        var types = OpenTypes();
        var result = Task.Run(() => SendCheckOutsAsync(employee.Id, types, at, QuickTimeout)).GetAwaiter().GetResult();
        ReportCheckOut(result, at, what);
    }

    /// <summary>An open workplace segment is closed before the day.</summary>
    private List<string> OpenTypes() => IsCheckedInWorkplace ? ["workplace", "day"] : ["day"];

    /// <summary>
    /// Sends the check-outs in order. Returns the types left unsent because the server could not
    /// be reached, and the message of a refused one; a 409 means it is closed already.
    /// </summary>
    private async Task<(List<string> Unsent, string? Error)> SendCheckOutsAsync(
        string employeeId, List<string> types, DateTime at, TimeSpan? timeout = null)
    {
        for (var i = 0; i < types.Count; i++)
        {
            var result = await Api.CheckOutAsync(new CheckRequest(employeeId, types[i])
            {
                Location = LocationProvider.Cached,
                Auto = true,
                Time = at
            }, timeout).ConfigureAwait(false);
            if (result.Status == ApiStatus.NoConnection) return (types.Skip(i).ToList(), result.Message);
            if (!result.Ok && result.Status != ApiStatus.Conflict) return ([], result.Message);
        }
        return ([], null);
    }

    private void ReportCheckOut((List<string> Unsent, string? Error) result, DateTime at, string what)
    {
        if (result.Unsent.Count > 0)
        {
            // Kept on disk, so the departure survives even a PC that never comes back online today.
            _session.PendingCheckOutAt = at;
            _session.PendingCheckOutTypes = result.Unsent;
            _session.Save();
            Notify("Odchod sa odošle neskôr", $"{what} o {at:H:mm} sa zapíše, keď bude server dostupný.", NotifyKind.Warning);
        }
        else if (result.Error != null)
        {
            Notify("Odchod sa nepodarilo zaznamenať", result.Error, NotifyKind.Error);
        }
        else
        {
            Notify("Odchod zaznamenaný", $"{what} o {at:H:mm}.", NotifyKind.Success);
        }
    }

    /// <summary>Returns true when the pending check-out is done with and the status changed.</summary>
    private async Task<bool> SendPendingAsync(string employeeId)
    {
        if (_session.PendingCheckOutAt is not { } at || _session.PendingCheckOutTypes.Count == 0) return false;
        // Refreshes overlap (the home page's and the loop's at start): only one sends it.
        if (Interlocked.Exchange(ref _sendingPending, 1) == 1) return false;
        try
        {
            var (unsent, error) = await SendCheckOutsAsync(employeeId, _session.PendingCheckOutTypes, at);
            if (unsent.Count > 0) return false;

            _session.PendingCheckOutAt = null;
            _session.PendingCheckOutTypes = [];
            _session.Save();
            if (error != null) Notify("Odchod sa nepodarilo zaznamenať", error, NotifyKind.Error);
            else Notify("Odchod zapísaný dodatočne", $"Odchod o {at:H:mm} bol odoslaný na server.", NotifyKind.Success);
            return true;
        }
        finally
        {
            _sendingPending = 0;
        }
    }

    private void Notify(string title, string text, NotifyKind kind)
    {
        Log.Info($"{title}: {text}");
        if (AppSettings.Current.ShowNotifications) Notified?.Invoke(title, text, kind);
    }
}
