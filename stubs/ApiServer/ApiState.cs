// Stand-in for the Teltalin attendance API and file host, for local runs and the tests.
// The in-memory state and the endpoint logic; one lock guards it, as requests run concurrently.
namespace Teltalin.ApiServer;

/// <summary>Everything the server knows. Tests read Segments, Absences and Devices (copies)
/// to check what the client sent: app.Services.GetRequiredService&lt;ApiState&gt;().</summary>
public sealed class ApiState
{
    private readonly object _gate = new();
    private readonly List<SegmentRecord> _segments = [];
    private readonly List<AbsenceRecord> _absences = [];
    private readonly Dictionary<string, DeviceRecord> _devices = [];
    private readonly HashSet<DateOnly> _holidays;

    public ApiState(Seed seed)
    {
        Seed = seed;
        _holidays = [.. seed.Holidays];
    }

    public Seed Seed { get; }

    public IReadOnlyList<SegmentRecord> Segments
    {
        get { lock (_gate) { CloseStale(); return [.. _segments]; } }
    }

    public IReadOnlyList<AbsenceRecord> Absences
    {
        get { lock (_gate) return [.. _absences]; }
    }

    /// <summary>deviceUid → the employee it is linked to.</summary>
    public IReadOnlyDictionary<string, DeviceRecord> Devices
    {
        get { lock (_gate) return new Dictionary<string, DeviceRecord>(_devices); }
    }

    // ------------------------------------------------------------ device and status

    internal IResult Register(RegisterBody b)
    {
        var employee = Seed.Employees.FirstOrDefault(e =>
            string.Equals(e.Code.Trim(), b.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (employee is null) return Reply.Error(404, "Neplatný registračný kód.");
        if (string.IsNullOrWhiteSpace(b.DeviceUid)) return Reply.Error(400, "Chýba identifikátor zariadenia.");
        // Registering again simply relinks the device.
        lock (_gate) _devices[b.DeviceUid] = new DeviceRecord(employee.Id, b.Title);
        return Reply.Ok();
    }

    internal IResult Status(string? deviceUid)
    {
        lock (_gate)
        {
            if (deviceUid is null || !_devices.TryGetValue(deviceUid, out var device)
                || Find(device.EmployeeId) is not { } e)
                return Reply.Error(404, "Zariadenie nie je zaregistrované.");
            CloseStale();
            var todayStart = Time.MidnightUtc(Time.Today);
            var mine = _segments.Where(s => s.EmployeeId == e.Id).ToList();
            return Results.Json(new
            {
                employee = new EmployeeDto(e.Id, e.FullName, e.WorkplacesEnabled, e.ProjectsEnabled,
                    e.HasFixedWorkFund, e.RequireLocationForAttendance),
                employer = Seed.Employer,
                isCheckedIn = mine.Any(s => s.To is null && s.Type == "day"),
                isCheckedInWorkplace = mine.Any(s => s.To is null && s.Type == "workplace"),
                todayAttendance = new
                {
                    // Today's segments plus any still open.
                    segments = mine.Where(s => s.From >= todayStart || s.To is null).OrderBy(s => s.From)
                        .Select(s => new { from = s.From, to = s.To, type = s.Type, autoCheckOut = s.AutoCheckOut })
                        .ToList()
                }
            });
        }
    }

    // ------------------------------------------------------------ check-in / check-out

    internal IResult Check(CheckBody b, bool checkIn)
    {
        var type = b.Type ?? "day";
        if (type is not ("day" or "workplace")) return Reply.Error(400, "Neznámy typ záznamu.");
        if (Find(b.EmployeeId) is not { } e) return Reply.NoEmployee();
        // The client sends [0, 0] when it has no position.
        if (e.RequireLocationForAttendance
            && !(b.Location?.Coordinates is { Length: >= 2 } c && (c[0] != 0 || c[1] != 0)))
            return Reply.Error(400, "Poloha je povinná.");

        lock (_gate)
        {
            CloseStale();
            var now = DateTime.UtcNow;
            var i = _segments.FindIndex(s => s.EmployeeId == e.Id && s.Type == type && s.To is null);
            if (checkIn)
            {
                if (i >= 0)
                    return Reply.Error(409, type == "day"
                        ? "Príchod je už zaznamenaný."
                        : "Príchod na pracovisko je už zaznamenaný.");
                _segments.Add(new SegmentRecord(NewId(), e.Id, type, now)
                {
                    Note = Blank(b.Note),
                    CheckInLocation = b.Location
                });
                return Reply.Ok();
            }

            if (i < 0)
                return Reply.Error(409, type == "day"
                    ? "Odchod nie je možné zaznamenať – nie ste v práci."
                    : "Odchod z pracoviska nie je možné zaznamenať – nie ste na pracovisku.");
            var open = _segments[i];
            // A given time (e.g. when the screen was locked) ends the segment, unless it lies
            // before the segment's start; then the check-out happens now.
            var to = b.Time?.ToUniversalTime() is { } t && t >= open.From ? t : now;
            _segments[i] = open with
            {
                To = to,
                Note = Blank(b.Note) is { } note ? (open.Note is null ? note : open.Note + "; " + note) : open.Note,
                ProjectId = Blank(b.ProjectId) ?? open.ProjectId,
                CheckOutLocation = b.Location
            };
            return Reply.Ok();
        }
    }

    // ------------------------------------------------------------ projects and month views

    internal IResult Projects(string? employeeId)
    {
        if (Find(employeeId) is not { } e) return Reply.NoEmployee();
        var list = e.ProjectsEnabled ? Seed.Projects.Where(p => e.ProjectIds.Contains(p.Id)).ToList() : [];
        return Results.Json(new { projects = list });
    }

    internal IResult RangeAttendance(string? employeeId, string? start, string? end)
    {
        if (Find(employeeId) is not { } e) return Reply.NoEmployee();
        if (!Time.TryRange(start, end, out var first, out var last)) return Reply.BadRange();
        return Results.Json(new { data = Reports.Days(SegmentsOf(e.Id), e, _holidays, first, last) });
    }

    internal IResult Stats(string? employeeId, string? start, string? end)
    {
        if (Find(employeeId) is not { } e) return Reply.NoEmployee();
        if (!Time.TryRange(start, end, out var first, out var last)) return Reply.BadRange();
        return Results.Json(Reports.Stats(SegmentsOf(e.Id), e, _holidays, first, last));
    }

    // ------------------------------------------------------------ absences

    internal IResult AbsencesOf(string? employeeId, string? start, string? end)
    {
        if (Find(employeeId) is not { } e) return Reply.NoEmployee();
        if (!Time.TryRange(start, end, out var first, out var last)) return Reply.BadRange();
        var from = Time.MidnightUtc(first);
        var until = Time.MidnightUtc(last.AddDays(1));
        lock (_gate)
            return Results.Json(_absences
                .Where(a => a.EmployeeId == e.Id && a.StartDate < until && a.EndDate >= from)
                .OrderBy(a => a.StartDate).ToList());
    }

    /// <summary>Creates a new absence, or (create false) replaces one of the employee's own,
    /// which then waits for approval again.</summary>
    internal IResult SaveAbsence(AbsenceBody b, bool create)
    {
        if (Find(b.EmployeeId) is not { } e) return Reply.NoEmployee();
        if (string.IsNullOrWhiteSpace(b.Event) || b.Start is null || b.End is null)
            return Reply.Error(400, "Chýba druh alebo dátum neprítomnosti.");
        var (start, end) = (b.Start.Value.ToUniversalTime(), b.End.Value.ToUniversalTime());
        if (end < start) return Reply.Error(400, "Koniec neprítomnosti nemôže byť pred jej začiatkom.");

        lock (_gate)
        {
            var i = create ? -1 : _absences.FindIndex(a => a.Id == b.AbsenceId && a.EmployeeId == e.Id);
            if (!create && i < 0) return Reply.NotFoundAbsence();
            var absence = new AbsenceRecord(create ? NewId() : _absences[i].Id, e.Id, b.Event, "pending",
                Blank(b.DayType) ?? "full_day", Blank(b.Note), start, end, Blank(b.HalfDayPeriod));
            if (create) _absences.Add(absence);
            else _absences[i] = absence;
        }
        return Reply.Ok();
    }

    internal IResult DeleteAbsence(string? absenceId, string? employeeId)
    {
        if (Find(employeeId) is not { } e) return Reply.NoEmployee();
        lock (_gate)
            return _absences.RemoveAll(a => a.Id == absenceId && a.EmployeeId == e.Id) > 0
                ? Reply.Ok()
                : Reply.NotFoundAbsence();
    }

    // ------------------------------------------------------------ helpers

    /// <summary>The seed never changes, so lookups need no lock.</summary>
    private SeedEmployee? Find(string? employeeId) => Seed.Employees.FirstOrDefault(e => e.Id == employeeId);

    private List<SegmentRecord> SegmentsOf(string employeeId)
    {
        lock (_gate)
        {
            CloseStale();
            return _segments.Where(s => s.EmployeeId == employeeId).ToList();
        }
    }

    /// <summary>Under the lock, before segments are read or written: a segment still open from
    /// an earlier day is closed at the end of that day, as the real server does overnight.</summary>
    private void CloseStale()
    {
        var today = Time.Today;
        for (var i = 0; i < _segments.Count; i++)
            if (_segments[i] is { To: null } s && Time.LocalDate(s.From) < today)
                _segments[i] = s with { To = Time.EndOfDayUtc(Time.LocalDate(s.From)), AutoCheckOut = true };
    }

    /// <summary>24 hex digits, shaped like the real server's ids.</summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..24];

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
