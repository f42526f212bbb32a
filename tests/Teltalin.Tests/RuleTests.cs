/*
 * Checks the Core rules that need no server: settings recovery and clamping, SessionState
 * persistence, the workday test used by automatic actions, and the labels and time formats the
 * views show. The settings test rewrites the real settings file in the temporary folder prepared
 * by the module initializer. It restores that file afterwards, because AppSettings.Current is
 * shared by every test.
 */
using Teltalin.Core;
using Xunit;

namespace Teltalin.Tests;

/// <summary>The rules the jobs rest on: stored settings and state, labels and formats.</summary>
public class RuleTests
{
    /// <summary>
    /// This is the file AppSettings.Load reads from the shared settings folder.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(AppSettings.Dir, "settings.json");

    [Fact]
    public void SettingsRecoverTheDeviceIdFromABrokenFileAndClampTheGrace()
    {
        // Kept so the finally block can restore the settings that later tests rely on, including
        // the server address.
        var original = File.ReadAllText(SettingsFile);
        try
        {
            // Truncated JSON: Load must still recover the device id and keep the broken file
            // beside it with a .bad suffix.
            File.WriteAllText(SettingsFile, "{ \"DeviceId\": \"zariadenie-7\", \"LockGraceMinutes\": ");
            AppSettings.Load();
            Assert.Equal("zariadenie-7", AppSettings.Current.DeviceId);
            Assert.True(File.Exists(SettingsFile + ".bad"));

            // Comments and a trailing comma are tolerated; 500 minutes is cut to the maximum.
            File.WriteAllText(SettingsFile, "{ // ručne\n \"DeviceId\": \"zariadenie-8\", \"LockGraceMinutes\": 500, }");
            AppSettings.Load();
            Assert.Equal(240, AppSettings.Current.LockGraceMinutes);
            Assert.Equal("zariadenie-8", AppSettings.Current.DeviceId);
        }
        finally
        {
            // Reloading after the restore makes AppSettings.Current match the file again.
            File.WriteAllText(SettingsFile, original);
            AppSettings.Load();
        }
    }

    [Fact]
    public void SessionStateSurvivesARestart()
    {
        var at = new DateTime(2026, 12, 14, 16, 30, 0, DateTimeKind.Local);
        // Save and Load round-trip through the file, and the type list keeps its order.
        new SessionState { CleanExit = false, LastAlive = at, PendingCheckOutAt = at, PendingCheckOutTypes = ["workplace", "day"] }.Save();

        var loaded = SessionState.Load();
        Assert.False(loaded.CleanExit);
        Assert.Equal(at, loaded.PendingCheckOutAt);
        Assert.Equal(["workplace", "day"], loaded.PendingCheckOutTypes);
    }

    [Fact]
    public void AutomaticCheckInsKeepToWorkdays()
    {
        // A Friday followed by a Saturday and a Sunday: only the Friday counts as a workday.
        Assert.True(AttendanceService.IsWorkday(new DateTime(2026, 12, 18)));
        Assert.False(AttendanceService.IsWorkday(new DateTime(2026, 12, 19)));
        Assert.False(AttendanceService.IsWorkday(new DateTime(2026, 12, 20)));
    }

    [Fact]
    public void DaysShowTheirNameAndOnlyARealDeficitIsNegative()
    {
        // A leading minus with hours counts as a deficit; a bare dash and a plus value do not.
        Assert.True(new AttendanceDay { HoursDifference = "-1h 15m" }.IsNegative);
        Assert.False(new AttendanceDay { HoursDifference = "-" }.IsNegative);
        Assert.False(new AttendanceDay { HoursDifference = "+0h 30m" }.IsNegative);

        // A key that parses as a date gives the short weekday name, with any label appended after
        // a dot; a key that does not parse falls back to the label alone.
        Assert.Equal("pi", new AttendanceDay { DateKey = "2026-12-18" }.DayName);
        Assert.Equal("pi · sviatok", new AttendanceDay { DateKey = "2026-12-25", DayLabel = "sviatok" }.DayName);
        Assert.Equal("sobota", new AttendanceDay { DateKey = "18.12.", DayLabel = "sobota" }.DayName);
    }

    [Fact]
    public void AbsencesDescribeTheirRangeByDayType()
    {
        var day = new DateTime(2026, 12, 21, 0, 0, 0, DateTimeKind.Local);
        // When start and end are the same day, only one date is shown. half_day adds a part-of-day
        // suffix, and time_range adds the start and end times, with 9.5 hours shown as 09:30.
        Assert.Equal("21.12.2026", new Absence { StartDate = day, EndDate = day }.RangeLabel);
        Assert.Equal("21.12.2026 · dopoludnia",
            new Absence { DayType = "half_day", StartDate = day, EndDate = day }.RangeLabel);
        Assert.Equal("21.12.2026 · 09:30 – 11:00",
            new Absence { DayType = "time_range", StartDate = day.AddHours(9.5), EndDate = day.AddHours(11) }.RangeLabel);
        // A new absence gets a fixed default status label, and an unknown event code is shown as
        // it stands.
        Assert.Equal("Čaká na schválenie", new Absence().StatusLabel);
        Assert.Equal("neznamy_typ", new Absence { Event = "neznamy_typ" }.EventLabel);
    }

    [Fact]
    public void ClockFormats()
    {
        // Hm drops the seconds, so 1:05:59 shows as 1:05. Hms counts whole days as hours, so one
        // day, two hours and seven seconds gives 26:00:07. Capitalize raises the first letter of
        // the month name, which the Slovak culture gives in lower case.
        Assert.Equal("1:05", Formats.Hm(new TimeSpan(1, 5, 59)));
        Assert.Equal("26:00:07", Formats.Hms(new TimeSpan(1, 2, 0, 7)));
        Assert.Equal("December 2026", new DateTime(2026, 12, 1).ToString("MMMM yyyy", Formats.Sk).Capitalize());
    }
}
