// Stand-in for the Teltalin attendance API and file host, for local runs and the tests.
// Month views: the day list and the stats, both from the same "day" segments.
using System.Globalization;

namespace Teltalin.ApiServer;

/// <summary>"Today", day boundaries and HH:mm follow the machine's time zone, like the
/// client.</summary>
internal static class Time
{
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public static DateOnly LocalDate(DateTime utc) => DateOnly.FromDateTime(utc.ToLocalTime());

    public static DateTime MidnightUtc(DateOnly day) =>
        day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

    public static DateTime EndOfDayUtc(DateOnly day) =>
        day.ToDateTime(new TimeOnly(23, 59, 59), DateTimeKind.Local).ToUniversalTime();

    public static string Hm(DateTime utc) => utc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The client sends local midnights with no offset ("2026-03-01T00:00:00.000"); the
    /// end is the start of the last day, which is included whole.</summary>
    public static bool TryRange(string? start, string? end, out DateOnly first, out DateOnly last)
    {
        first = last = default;
        if (!DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var s)
            || !DateTime.TryParse(end, CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
            return false;
        (first, last) = (DateOnly.FromDateTime(s), DateOnly.FromDateTime(e));
        return true;
    }
}

internal static class Reports
{
    /// <summary>The one duration format: "8h", "7h 45m", "-1h 15m"; signed adds "+" above zero.
    /// Works on whole minutes so that sums and differences agree with what is shown.</summary>
    public static string Duration(long minutes, bool signed = false)
    {
        var abs = Math.Abs(minutes);
        var sign = minutes < 0 ? "-" : signed && minutes > 0 ? "+" : "";
        return sign + (abs % 60 == 0 ? $"{abs / 60}h" : $"{abs / 60}h {abs % 60}m");
    }

    /// <summary>Whole minutes (truncated); an open segment counts up to now.</summary>
    public static long Minutes(SegmentRecord s, DateTime nowUtc) =>
        Math.Max(0, (long)((s.To ?? nowUtc) - s.From).TotalMinutes);

    /// <summary>A holiday wins over the weekend.</summary>
    public static string? EventOf(DateOnly day, ISet<DateOnly> holidays) =>
        holidays.Contains(day) ? "sviatok"
        : day.DayOfWeek == DayOfWeek.Saturday ? "sobota"
        : day.DayOfWeek == DayOfWeek.Sunday ? "nedela"
        : null;

    /// <summary>A segment belongs to the day it started on (local time).</summary>
    private static List<SegmentRecord> OfDay(IEnumerable<SegmentRecord> segments, DateOnly day, bool workOnly) =>
        segments.Where(s => Time.LocalDate(s.From) == day && (!workOnly || s.Type == "day"))
            .OrderBy(s => s.From).ToList();

    public static List<DayDto> Days(IReadOnlyList<SegmentRecord> segments, SeedEmployee employee,
        ISet<DateOnly> holidays, DateOnly first, DateOnly last)
    {
        var now = DateTime.UtcNow;
        var today = Time.Today;
        var daily = (long)Math.Round(employee.DailyHours * 60);
        var days = new List<DayDto>();
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            var ev = EventOf(day, holidays);
            var all = OfDay(segments, day, workOnly: false);
            var work = all.Where(s => s.Type == "day").ToList();
            var worked = work.Sum(s => Minutes(s, now));
            var expected = ev is null ? daily : 0;
            var key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            days.Add(new DayDto(key, key, ev, ev ?? "",
                all.Select(s => new DaySegmentDto(Time.Hm(s.From), s.To is { } to ? Time.Hm(to) : null,
                    s.Type, s.Type == "workplace" ? "Pracovisko" : null, Duration(Minutes(s, now)),
                    false, s.AutoCheckOut, s.Note)).ToList(),
                work.Count == 0 ? "-" : Duration(worked),
                Duration(expected),
                // A future day, or a free one with no work, has nothing to compare.
                day > today || (work.Count == 0 && expected == 0) ? "-" : Duration(worked - expected, signed: true)));
        }
        return days;
    }

    public static StatsDto Stats(IReadOnlyList<SegmentRecord> segments, SeedEmployee employee,
        ISet<DateOnly> holidays, DateOnly first, DateOnly last)
    {
        var now = DateTime.UtcNow;
        long workdays = 0, total = 0, breaks = 0, weekend = 0, holiday = 0;
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            var ev = EventOf(day, holidays);
            var worked = OfDay(segments, day, workOnly: true).Sum(s => Minutes(s, now));
            if (ev is null) workdays++;
            else if (ev == "sviatok") holiday += worked;
            else weekend += worked;
            total += worked;
            // Labour-code break: 30 minutes on each day with more than 6 hours of work.
            if (worked > 6 * 60) breaks += 30;
        }
        var fund = workdays * (long)Math.Round(employee.DailyHours * 60);
        var net = total - breaks;
        return new StatsDto((int)workdays, Duration(net), Duration(net - fund, signed: true),
            Duration(fund), Duration(weekend), Duration(holiday), Duration(breaks));
    }
}
