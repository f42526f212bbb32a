/*
 * Drives the shared attendance service against the replacement server that ServerTest starts for
 * each test. The tests cover registration, the offline fallback, manual check-in and check-out,
 * and the automatic reactions to lock, unlock, sleep, session end and autostart. Each test
 * registers a new device id, then acts through the service's public calls or lifecycle hooks. It
 * then compares the service's own view with the segments the server stored in State. Notifications
 * are captured in a list, and SessionState is reloaded from disk to check what the service
 * persisted.
 */
using Teltalin.Core;
using Windows.Devices.Geolocation;
using Xunit;

namespace Teltalin.Tests;

/// <summary>The attendance jobs through AttendanceService, as the app's views and events call it.</summary>
public class AttendanceServiceTests : ServerTest
{
    /// <summary>
    /// Title and kind of every Notified event in this test; the text is dropped because the
    /// assertions match only on title and kind.
    /// </summary>
    private readonly List<(string Title, NotifyKind Kind)> _notified = [];

    /// <summary>
    /// The base setup runs first, so the server is up and every automatic option is reset before
    /// notifications are switched on and the handler is attached.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // Enabled because the lock, unlock and sleep tests assert on the notifications captured by
        // the handler below.
        Settings.ShowNotifications = true;
        Service.Notified += OnNotified;
    }

    private void OnNotified(string title, string text, NotifyKind kind) => _notified.Add((title, kind));

    [Fact]
    public async Task RegisterWithCodeMakesTheServiceReady()
    {
        // The server has never seen this new device id, so the refresh leaves the service
        // unregistered.
        Settings.DeviceId = Guid.NewGuid().ToString();
        await Service.RefreshAsync();
        Assert.Equal(AppState.NotRegistered, Service.State);

        // An unknown code must fail and hand back the message the user is shown.
        var (ok, message) = await Service.RegisterAsync("NEEXISTUJE-0000");
        Assert.False(ok);
        Assert.Equal("Neplatný registračný kód.", message);

        (ok, _) = await Service.RegisterAsync("KOVAC-9012");
        // A known seed code links the device, and this single call leaves the service Ready, with
        // the employee, employer and a sync time loaded.
        Assert.True(ok);
        Assert.Equal(AppState.Ready, Service.State);
        Assert.Equal("Peter Kováč", Service.Employee?.FullName);
        Assert.Equal("logo.png", Service.Employer?.LogoPath);
        Assert.NotNull(Service.LastSync);
    }

    [Fact]
    public async Task LostServerGoesOfflineKeepingTheEmployeeAndComesBack()
    {
        await RegisterAsync("KOVAC-9012");
        // With the server stopped, the refresh falls back to Offline but keeps the employee loaded
        // at registration.
        await StopServerAsync();
        await Service.RefreshAsync();
        Assert.Equal(AppState.Offline, Service.State);
        Assert.Equal("Peter Kováč", Service.Employee?.FullName);

        // The restart reuses the same port and the previous ApiState, so the registration made
        // before the outage is still known.
        await StartServerAsync();
        await Service.RefreshAsync();
        Assert.Equal(AppState.Ready, Service.State);
    }

    [Fact]
    public async Task CheckInAndOutWithNoteAndTheChosenProject()
    {
        await RegisterAsync("NOVAK-1234");
        // This seed employee has three projects; the one at index 1 is picked before check-out.
        Assert.Equal(3, Service.Projects.Count);

        // The day check-in opens one segment, which the service's list for today shows at once.
        Assert.Equal((true, null), await Service.ToggleAsync("day", "ráno"));
        Assert.True(Service.IsCheckedIn);
        Assert.NotNull(Service.CheckedInSince);
        Assert.Single(Service.TodaySegments);

        // The project chosen only before check-out is the one that ends up on the segment.
        Service.SelectedProjectId = Service.Projects[1].Id;
        Assert.Equal((true, null), await Service.ToggleAsync("day", "hotovo"));
        Assert.False(Service.IsCheckedIn);

        // Server-side check: one closed segment carries the chosen project, and both notes are
        // joined with a semicolon.
        var segment = Assert.Single(State.Segments);
        Assert.NotNull(segment.To);
        Assert.Equal("prj-zilina", segment.ProjectId);
        Assert.Equal("ráno; hotovo", segment.Note);
        // The service's own copy of today's segments is reloaded after check-out, so its single
        // segment is closed as well.
        Assert.NotNull(Service.TodaySegments.Single().To);
    }

    [Fact]
    public async Task DayCheckOutClosesTheWorkplaceFirst()
    {
        await RegisterAsync("NOVAK-1234");
        // The day is opened first, so the workplace check-in runs inside it.
        await Service.ToggleAsync("day", null);
        Assert.Equal((true, null), await Service.ToggleAsync("workplace", null));
        Assert.True(Service.IsCheckedInWorkplace);

        // Checking out of the day while a workplace is open closes both, leaving one closed
        // segment of each type on the server.
        Assert.Equal((true, null), await Service.ToggleAsync("day", null));
        Assert.False(Service.IsCheckedInWorkplace);
        Assert.All(State.Segments, s => Assert.NotNull(s.To));
        // Sorted so the check does not depend on the order in which the server keeps its segments.
        Assert.Equal(["day", "workplace"], State.Segments.Select(s => s.Type).Order());
    }

    [Fact]
    public async Task ARefusedCheckInReturnsTheServersMessage()
    {
        var employee = await RegisterAsync("KOVAC-9012");
        // Another device checked in meanwhile; this one still thinks the employee is out.
        Assert.True((await Service.Api.CheckInAsync(new CheckRequest(employee.Id))).Ok);

        // The service still believes the employee is out, so the toggle attempts a check-in and
        // returns the server's refusal text unchanged as the error.
        var (ok, error) = await Service.ToggleAsync("day", null);
        Assert.False(ok);
        Assert.Equal("Príchod je už zaznamenaný.", error);
    }

    [Fact]
    public async Task LocationIsSentWhenRequiredAndADenialIsReported()
    {
        // This seed employee requires a location, so every toggle consults the geolocator before
        // contacting the server.
        await RegisterAsync("HORVATHOVA-5678");
        Geolocator.Access = GeolocationAccessStatus.Denied;
        var (ok, error) = await Service.ToggleAsync("day", null);
        Assert.False(ok);
        Assert.StartsWith("Prístup k polohe je v systéme Windows zakázaný.", error);
        // A denied location stops the check-in before the server is called, so nothing is
        // recorded.
        Assert.Empty(State.Segments);

        Geolocator.Access = GeolocationAccessStatus.Allowed;
        Geolocator.Position = new BasicGeoposition { Latitude = 48.14, Longitude = 17.11 };
        Assert.Equal((true, null), await Service.ToggleAsync("day", null));
        // Coordinates are stored longitude first, so 17.11 comes before 48.14.
        Assert.Equal([17.11, 48.14], Assert.Single(State.Segments).CheckInLocation!.Coordinates);
    }

    [Fact]
    public async Task LockChecksOutAtTheMomentOfLocking()
    {
        await RegisterAsync("KOVAC-9012");
        await Service.ToggleAsync("day", null);
        // Set after checking in; with the grace of 0 minutes from the base setup, OnLock checks
        // out without waiting.
        Settings.AutoCheckOutOnLock = true;

        // The recorded end time must fall between these two readings, which shows the check-out
        // uses the moment of locking rather than some later time.
        var before = DateTime.UtcNow;
        await Service.OnLock();
        var after = DateTime.UtcNow;

        Assert.False(Service.IsCheckedIn);
        var to = Assert.Single(State.Segments).To!.Value;
        Assert.InRange(to, before.AddMilliseconds(-1), after);
        Assert.Contains(("Odchod zaznamenaný", NotifyKind.Success), _notified);
    }

    [Fact]
    public async Task UnlockWithinTheGraceCancelsTheLockCheckOut()
    {
        await RegisterAsync("KOVAC-9012");
        await Service.ToggleAsync("day", null);
        Settings.AutoCheckOutOnLock = true;
        Settings.AutoCheckInOnUnlock = true;
        // A one-minute grace makes OnLock wait before checking out.
        Settings.LockGraceMinutes = 1;

        // Not awaited, so OnUnlock runs while OnLock is still in its grace wait; awaiting it
        // afterwards confirms it finished without checking out.
        var waiting = Service.OnLock();
        await Service.OnUnlock();
        await waiting;

        Assert.True(Service.IsCheckedIn);
        // Still exactly one open segment: no check-out was sent, and the unlock did not open a
        // second segment.
        Assert.Null(Assert.Single(State.Segments).To);
    }

    [Fact]
    public async Task UnlockChecksIn()
    {
        await RegisterAsync("KOVAC-9012");
        Settings.AutoCheckInOnUnlock = true;
        // The employee is not checked in, so the lock has nothing to close; only the unlock's
        // automatic check-in is under test.
        await Service.OnLock();
        await Service.OnUnlock();

        Assert.True(Service.IsCheckedIn);
        Assert.Single(State.Segments);
        Assert.Contains(("Príchod zaznamenaný", NotifyKind.Success), _notified);
    }

    /// <summary>Checked in, then put to sleep while the server is down.</summary>
    private async Task SleepWhileOfflineAsync()
    {
        await RegisterAsync("KOVAC-9012");
        await Service.ToggleAsync("day", null);
        Settings.AutoCheckOutOnSleep = true;
        // The server stops before OnSuspend, so the automatic check-out cannot be delivered and is
        // kept as pending instead.
        await StopServerAsync();
        // Called without await; the pending check-out must already be saved when the call returns.
        Service.OnSuspend();
    }

    [Fact]
    public async Task SleepWhileOfflineKeepsTheCheckOutAndSendsItLaterWithItsTime()
    {
        await SleepWhileOfflineAsync();
        // The saved record names the type to close and the time the check-out is to carry.
        var pending = SessionState.Load();
        Assert.Equal(["day"], pending.PendingCheckOutTypes);
        Assert.Contains(("Odchod sa odošle neskôr", NotifyKind.Warning), _notified);

        await StartServerAsync();
        // Once the server is back, the refresh delivers the stored check-out.
        await Service.RefreshAsync();
        Assert.False(Service.IsCheckedIn);
        // The segment closes at the saved time, converted to UTC, not at the time of the refresh;
        // the pending time is then cleared from disk.
        Assert.Equal(pending.PendingCheckOutAt!.Value.ToUniversalTime(), Assert.Single(State.Segments).To);
        Assert.Null(SessionState.Load().PendingCheckOutAt);
    }

    [Fact]
    public async Task OverlappingRefreshesSendThePendingCheckOutOnce()
    {
        await SleepWhileOfflineAsync();
        await StartServerAsync();
        // Two refreshes run at the same time, yet only one may send the pending check-out, hence
        // exactly one late-entry notification and one closed segment.
        await Task.WhenAll(Service.RefreshAsync(), Service.RefreshAsync());
        Assert.Single(_notified, n => n.Title == "Odchod zapísaný dodatočne");
        Assert.NotNull(Assert.Single(State.Segments).To);
    }

    [Fact]
    public async Task SessionEndChecksOutBeforeReturningAndMarksACleanExit()
    {
        await RegisterAsync("KOVAC-9012");
        await Service.ToggleAsync("day", null);
        Settings.AutoCheckOutOnShutdown = true;

        // Synchronous: the check-out has to be finished by the time the call returns, which the
        // server's segment confirms straight away.
        Service.OnSessionEnding();

        Assert.NotNull(Assert.Single(State.Segments).To);
        Assert.True(SessionState.Load().CleanExit);
    }

    [Fact]
    public async Task AutostartChecksInOnLogon()
    {
        await RegisterAsync("KOVAC-9012");
        Settings.AutoCheckInOnLogon = true;

        // Start does not wait for the automatic check-in, so the loop polls up to 100 times at 100
        // ms, giving about ten seconds.
        Service.Start(autostart: true);
        for (var i = 0; i < 100 && !Service.IsCheckedIn; i++) await Task.Delay(100);

        Assert.True(Service.IsCheckedIn);
        // The app was started and has not exited, so the clean-exit flag stays false.
        Assert.False(SessionState.Load().CleanExit);
    }
}
