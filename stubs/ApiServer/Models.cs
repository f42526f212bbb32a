// Stand-in for the Teltalin attendance API and file host, for local runs and the tests.
// Seed data, recorded state and the JSON shapes; names differ from Teltalin.Core's models so a
// test can import both namespaces.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltalin.ApiServer;

// ---------------------------------------------------------------- seed.json

public sealed record SeedEmployer(string Company, string LogoPath);

/// <summary>An employee with the registration code that links a device to them.</summary>
public sealed record SeedEmployee(
    string Id, string FullName, string Code,
    bool WorkplacesEnabled, bool ProjectsEnabled, bool HasFixedWorkFund,
    bool RequireLocationForAttendance, double DailyHours, string[] ProjectIds);

public sealed record SeedProject([property: JsonPropertyName("_id")] string Id, string Name);

public sealed record Seed(
    SeedEmployer Employer, SeedEmployee[] Employees, SeedProject[] Projects, DateOnly[] Holidays)
{
    /// <summary>seed.json carries a comment header, so comments are skipped.</summary>
    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            }) ?? throw new InvalidDataException("Prázdny súbor " + path);
}

// ---------------------------------------------------------------- recorded state

/// <summary>GeoJSON point as the client sends it; coordinates are [longitude, latitude].</summary>
public sealed record GeoLocation(string? Type, double[]? Coordinates);

/// <summary>One attendance segment; times are UTC, To is null while the segment is open.</summary>
public sealed record SegmentRecord(string Id, string EmployeeId, string Type, DateTime From)
{
    public DateTime? To { get; init; }
    /// <summary>Closed by the server at the end of its day, not by the client.</summary>
    public bool AutoCheckOut { get; init; }
    public string? Note { get; init; }
    public string? ProjectId { get; init; }
    public GeoLocation? CheckInLocation { get; init; }
    public GeoLocation? CheckOutLocation { get; init; }
}

/// <summary>An absence request; serialized as the client's Absence (EmployeeId stays out).</summary>
public sealed record AbsenceRecord(
    [property: JsonPropertyName("_id")] string Id,
    [property: JsonIgnore] string EmployeeId,
    string Event, string Status, string DayType, string? Note,
    DateTime StartDate, DateTime EndDate, string? HalfDayPeriod);

public sealed record DeviceRecord(string EmployeeId, string? Title);

// ---------------------------------------------------------------- request bodies

internal sealed record DeviceBody(string? DeviceUid);

internal sealed record RegisterBody(string? Title, string? DeviceUid, string? Code);

internal sealed record CheckBody(
    string? EmployeeId, string? Type, GeoLocation? Location, string? Note,
    string? ProjectId, DateTime? Time);

internal sealed record AbsenceBody(
    string? EmployeeId, string? AbsenceId, string? Event, DateTime? Start, DateTime? End,
    string? Note, string? DayType, string? HalfDayPeriod);

// ---------------------------------------------------------------- responses

internal sealed record EmployeeDto(
    [property: JsonPropertyName("_id")] string Id, string FullName,
    bool WorkplacesEnabled, bool ProjectsEnabled, bool HasFixedWorkFund,
    bool RequireLocationForAttendance);

internal sealed record DaySegmentDto(
    string From, string? To, string Type, string? Workplace, string Duration,
    bool AutoCheckIn, bool AutoCheckOut, string? Note);

internal sealed record DayDto(
    string Date, string DateKey, string? Event, string DayLabel, List<DaySegmentDto> Segments,
    string HoursWorked, string ExpectedHours, string HoursDifference);

internal sealed record StatsDto(
    int TotalWorkdays, string TotalHoursWorked, string Overtime, string EstimatedWorkFund,
    string HoursWorkedWeekend, string HoursWorkedHoliday, string BreaksDeducted);
