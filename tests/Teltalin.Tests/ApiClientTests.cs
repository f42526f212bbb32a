/*
 * Drives ApiClient against the stub attendance server and checks how its answers become typed
 * results: month days and stats, the absence lifecycle, and the mapping of HTTP failures to
 * ApiStatus values and Slovak messages. Each test first registers a device through RegisterAsync.
 * The last test stops the server to see how a lost connection is reported.
 */
using Teltalin.Core;
using Xunit;

namespace Teltalin.Tests;

/// <summary>The month pages (attendance, absences) through ApiClient, and how it maps answers.</summary>
public class ApiClientTests : ServerTest
{
    [Fact]
    public async Task MonthAttendanceShowsTheRecordedDayAndTheMonthsStats()
    {
        var employee = await RegisterAsync("KOVAC-9012");
        await Service.ToggleAsync("day", "porada");
        // The two toggles open and close one day segment within a minute; the stub counts whole
        // minutes, truncated, so the segment is worth 0 minutes and shows as "0h".
        await Service.ToggleAsync("day", null);

        var month = await Service.Api.GetMonthAttendanceAsync(employee.Id, DateTime.Today);
        Assert.True(month.Ok);
        // The stub returns one entry for every calendar day from the first to the last of the
        // month, so the count equals the days in the month.
        Assert.Equal(DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), month.Value!.Count);
        var today = Assert.Single(month.Value, d => d.IsToday);
        var segment = Assert.Single(today.Segments);
        Assert.Equal("porada", segment.Note);
        Assert.False(segment.IsOpen);
        Assert.Equal("0h", today.HoursWorked);

        // December 2026: 23 weekdays, two of them holidays (24th and 25th).
        var december = await Service.Api.GetMonthAttendanceAsync(employee.Id, new DateTime(2026, 12, 1));
        // 1 December 2026 is a Tuesday, so index 4 is Saturday the 5th and index 23 is Thursday
        // the 24th.
        Assert.Equal("sobota", december.Value![4].Event);
        Assert.True(december.Value[4].IsWeekendOrHoliday);
        Assert.Equal("št · sviatok", december.Value[23].DayName);
        var stats = await Service.Api.GetMonthStatsAsync(employee.Id, new DateTime(2026, 12, 1));
        // The 23 weekdays less the two holidays leave 21 workdays, and the fund is 21 × 8h = 168h.
        Assert.Equal(21, stats.Value!.TotalWorkdays);
        Assert.Equal("168h", stats.Value.EstimatedWorkFund);
    }

    [Fact]
    public async Task AbsenceIsCreatedListedEditedAndDeleted()
    {
        var employee = await RegisterAsync("KOVAC-9012");
        var start = new DateTime(2026, 12, 21);
        Assert.True((await Service.Api.SaveAbsenceAsync(new AbsenceRequest(
            employee.Id, null, "dovolenka", start, start.AddDays(2), "hory", "full_day", null))).Ok);

        var absence = Assert.Single((await Service.Api.GetAbsencesAsync(employee.Id, start)).Value!);
        Assert.Equal("Dovolenka", absence.EventLabel);
        Assert.Equal("21.12.2026 – 23.12.2026", absence.RangeLabel);
        Assert.True(absence.IsPending);
        // The absence ends on 23 December, so it does not overlap the January window and that
        // month's list is empty.
        Assert.Empty((await Service.Api.GetAbsencesAsync(employee.Id, new DateTime(2027, 1, 1))).Value!);

        // Passing the existing id edits the request rather than adding one, so the list below
        // still holds a single item.
        Assert.True((await Service.Api.SaveAbsenceAsync(new AbsenceRequest(
            employee.Id, absence.Id, "navsteva_lekara", start, start, null, "half_day", "afternoon"))).Ok);
        absence = Assert.Single((await Service.Api.GetAbsencesAsync(employee.Id, start)).Value!);
        Assert.Equal("21.12.2026 · poobede", absence.RangeLabel);

        Assert.True((await Service.Api.DeleteAbsenceAsync(employee.Id, absence.Id)).Ok);
        Assert.Empty((await Service.Api.GetAbsencesAsync(employee.Id, start)).Value!);
        // The second delete finds nothing, and the stub's 404 text comes through as the message.
        var again = await Service.Api.DeleteAbsenceAsync(employee.Id, absence.Id);
        Assert.Equal(ApiStatus.NotFound, again.Status);
        Assert.Equal("Žiadosť sa nenašla.", again.Message);
    }

    [Fact]
    public async Task AnswersMapToStatusesAndMessages()
    {
        var employee = await RegisterAsync("KOVAC-9012");
        // No check-in was made, so the stub refuses the check-out with 409, which maps to
        // Conflict.
        var checkOut = await Service.Api.CheckOutAsync(new CheckRequest(employee.Id));
        Assert.Equal(ApiStatus.Conflict, checkOut.Status);
        Assert.NotNull(checkOut.Message);

        var unknown = await Service.Api.GetStatusAsync("nikto");
        Assert.Equal((ApiStatus.NotFound, "Zariadenie nie je zaregistrované."), (unknown.Status, unknown.Message));

        var start = new DateTime(2026, 12, 21);
        var backwards = await Service.Api.SaveAbsenceAsync(new AbsenceRequest(
            employee.Id, null, "dovolenka", start, start.AddDays(-1), null, "full_day", null));
        // An end before the start gets a 400 from the stub, which maps to the general Failed
        // status.
        Assert.Equal(ApiStatus.Failed, backwards.Status);

        // A body without an error text falls back to the status code.
        var wrongBase = await new ApiClient(TestSetup.BaseUrl + "/nic").GetStatusAsync("x");
        Assert.Equal((ApiStatus.NotFound, "Chyba servera (404)."), (wrongBase.Status, wrongBase.Message));

        // Once the server is stopped, requests cannot connect, and PingAsync reports false.
        await StopServerAsync();
        var offline = await Service.Api.GetStatusAsync("x");
        Assert.Equal((ApiStatus.NoConnection, "Nepodarilo sa spojiť so serverom."), (offline.Status, offline.Message));
        Assert.False(await Service.Api.PingAsync());
    }
}
