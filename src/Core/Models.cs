/*
 * Defines the data shapes exchanged with the attendance web API and shown in the UI: employer and
 * employee details, the status snapshot with today's segments, per-day attendance rows, absences
 * and period statistics. Properties marked JsonIgnore derive display values from the serialized
 * fields, so they are computed on read and never serialized.
 */
namespace Teltalin.Core;

using System.Text.Json.Serialization;

// ---------------------------------------------------------------- zamestnávateľ / zamestnanec

public sealed class Employer
{
    public string Company { get; set; } = "";
    public string LogoPath { get; set; } = "";
}

public sealed class Employee
{
    /// <summary>
    /// Maps to the API's "_id" field.
    /// </summary>
    [JsonPropertyName("_id")]
    public string Id { get; set; } = "";
    public string FullName { get; set; } = "";
    public bool WorkplacesEnabled { get; set; }
    public bool ProjectsEnabled { get; set; }
    public bool HasFixedWorkFund { get; set; }
    public bool RequireLocationForAttendance { get; set; }
}

public sealed class GeoPoint
{
    public string Type { get; set; } = "Point";
    /// <summary>[longitude, latitude].</summary>
    public double[] Coordinates { get; set; } = new double[2];

    /// <summary>
    /// Swaps the arguments into longitude-first order, so From(48.1, 17.1) stores [17.1, 48.1].
    /// </summary>
    public static GeoPoint From(double latitude, double longitude) =>
        new() { Coordinates = [longitude, latitude] };

    /// <summary>
    /// Returns a new instance on each call, with coordinates [0, 0].
    /// </summary>
    public static GeoPoint Empty => new();
}

public sealed class Project
{
    [JsonPropertyName("_id")]
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Dnešný úsek dochádzky s časmi v UTC.</summary>
public sealed class Segment
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    /// <summary>day | workplace</summary>
    public string Type { get; set; } = "day";
    public bool? AutoCheckOut { get; set; }
}

public sealed class TodayAttendance
{
    public List<Segment> Segments { get; set; } = [];
}

/// <summary>Stav zamestnanca z /webapp/status.</summary>
public sealed class EmployeeStatus
{
    public Employee? Employee { get; set; }
    public Employer? Employer { get; set; }
    public bool IsCheckedIn { get; set; }
    public bool IsCheckedInWorkplace { get; set; }
    public TodayAttendance? TodayAttendance { get; set; }
}

// ---------------------------------------------------------------- dochádzka

public sealed class AttendanceDay
{
    public string Date { get; set; } = "";
    public string DateKey { get; set; } = "";

    /// <summary>sobota / nedela / sviatok — dni s touto hodnotou nemusia mať žiadnu dochádzku.</summary>
    public string? Event { get; set; }
    public string DayLabel { get; set; } = "";
    public List<DaySegment> Segments { get; set; } = new();
    public string HoursWorked { get; set; } = "-";
    public string ExpectedHours { get; set; } = "";
    public string HoursDifference { get; set; } = "-";

    /// <summary>
    /// Treats any non-empty DayLabel as a weekend or holiday and never looks at the date itself.
    /// </summary>
    [JsonIgnore] public bool IsWeekendOrHoliday => !string.IsNullOrEmpty(DayLabel);
    /// <summary>
    /// Compares against today's local date, formatted the same way as DateKey.
    /// </summary>
    [JsonIgnore] public bool IsToday => DateKey == DateTime.Today.ToString("yyyy-MM-dd");
    [JsonIgnore] public bool HasSegments => Segments.Count > 0;
    /// <summary>
    /// A lone "-" is the placeholder for no value and is excluded, while "-1:30" counts as
    /// negative.
    /// </summary>
    [JsonIgnore] public bool IsNegative => HoursDifference.StartsWith('-') && HoursDifference != "-";

    /// <summary>Krátky popis dňa: piatok alebo "piatok · sviatok".</summary>
    [JsonIgnore] public string DayName
    {
        get
        {
            // If DateKey cannot be parsed, DayLabel alone is returned.
            if (!DateTime.TryParseExact(DateKey, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d))
                return DayLabel;

            // Uses the abbreviated day name from the Formats.Sk culture. Only the "sviatok" label
            // is appended; any other label is dropped.
            var day = Formats.Sk.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek);
            return DayLabel == "sviatok" ? $"{day} · sviatok" : day;
        }
    }
}

public sealed class DaySegment
{
    public string? From { get; set; }
    public string? To { get; set; }
    /// <summary>day | workplace</summary>
    public string Type { get; set; } = "day";
    public string? Workplace { get; set; }
    public string? Duration { get; set; }
    public bool AutoCheckIn { get; set; }
    public bool AutoCheckOut { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// A missing start shows "?" and a missing end shows "…", so From "8:00" with To null gives
    /// "8:00 – …".
    /// </summary>
    [JsonIgnore] public string Range => (From ?? "?") + " – " + (To ?? "…");
    [JsonIgnore] public bool IsWorkplace => Type == "workplace";
    /// <summary>
    /// A segment without an end time is still running.
    /// </summary>
    [JsonIgnore] public bool IsOpen => To == null;
}

// ---------------------------------------------------------------- nepritomnosť

/// <summary>Vlastné voľno zamestnanca (API /webapp/absences).</summary>
public sealed class Absence
{
    [JsonPropertyName("_id")]
    public string Id { get; set; } = "";
    public string Event { get; set; } = "";
    public string Status { get; set; } = "pending";
    public string DayType { get; set; } = "full_day";
    public string? Note { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string? HalfDayPeriod { get; set; }

    [JsonIgnore] public string EventLabel => AbsenceEvents.Label(Event);
    [JsonIgnore] public bool IsPending => Status == "pending";
    [JsonIgnore] public bool IsApproved => Status == "approved";
    [JsonIgnore] public bool IsRejected => Status == "rejected";

    /// <summary>
    /// Any status other than approved or rejected, including unknown values, shows the pending
    /// label.
    /// </summary>
    [JsonIgnore]
    public string StatusLabel => Status switch
    {
        "approved" => "Schválená",
        "rejected" => "Zamietnutá",
        _ => "Čaká na schválenie",
    };

    [JsonIgnore]
    public string RangeLabel
    {
        get
        {
            // Both dates go through ToLocalTime before formatting, so the shown day follows local
            // time.
            var start = StartDate.ToLocalTime();
            var end = EndDate.ToLocalTime();
            // half_day shows the start date with its period, treating anything but "afternoon" as
            // morning. time_range shows the start date with both times. Any other type shows one
            // date when start and end fall on the same local day, and a date range otherwise.
            return DayType switch
            {
                "half_day" => $"{start:d.M.yyyy} · {(HalfDayPeriod == "afternoon" ? "poobede" : "dopoludnia")}",
                "time_range" => $"{start:d.M.yyyy} · {start:HH:mm} – {end:HH:mm}",
                _ => start.Date == end.Date ? $"{start:d.M.yyyy}" : $"{start:d.M.yyyy} – {end:d.M.yyyy}",
            };
        }
    }
}

public sealed class EmployeeStats
{
    public int TotalWorkdays { get; set; }
    public string TotalHoursWorked { get; set; } = "0h";

    /// <summary>Záporné = prečerpané.</summary>
    public string Overtime { get; set; } = "0h";
    public string EstimatedWorkFund { get; set; } = "0h";
    public string HoursWorkedWeekend { get; set; } = "0h";
    public string HoursWorkedHoliday { get; set; } = "0h";
    public string BreaksDeducted { get; set; } = "0h";
}
