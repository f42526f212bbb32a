using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Teltalin.ApiServer;
using Teltalin.Core;
using Xunit;

// The app's Core holds singletons (settings, the service), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Teltalin.Tests;

internal static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "teltalin-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string UpdateDir = Path.Combine(Root, "update");
    public static string BaseUrl = "";

    /// <summary>Before any Core type is touched: settings, state, log and updates go to a
    /// temporary folder, and the app is pointed at the replacement server.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The folders must exist: for a missing one GetFolderPath returns "" and the files land
        // beside the tests.
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
        {
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, dir)).FullName);
        }
        Directory.CreateDirectory(UpdateDir);

        // One port for the whole run, so the service's ApiClient reaches every restarted server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();

        AppSettings.Load();
        var settings = AppSettings.Current;
        settings.ApiBaseUrl = BaseUrl;
        settings.UpdateUrl = BaseUrl + "/files/update/";
        settings.AutoUpdate = false;
        settings.Save();
    }
}

/// <summary>A fresh replacement server for each test (xunit makes a new instance per test).</summary>
public abstract class ServerTest : IAsyncLifetime
{
    private WebApplication? _app;

    protected ApiState State { get; private set; } = null!;
    protected static AttendanceService Service => AttendanceService.Instance;
    protected static AppSettings Settings => AppSettings.Current;

    public virtual async Task InitializeAsync()
    {
        Settings.AutoOnlyOnWorkdays = false;
        Settings.LockGraceMinutes = 0;
        Settings.AutoCheckInOnLogon = Settings.AutoCheckInOnResume = Settings.AutoCheckInOnUnlock = false;
        Settings.AutoCheckOutOnSleep = Settings.AutoCheckOutOnShutdown = Settings.AutoCheckOutOnLock = false;
        await StartServerAsync();
    }

    public async Task DisposeAsync() => await StopServerAsync();

    protected async Task StartServerAsync()
    {
        _app = ApiServerApp.Create(["--urls", TestSetup.BaseUrl, "--UpdateDir", TestSetup.UpdateDir], _app is null ? null : State);
        await _app.StartAsync();
        State = ApiServerApp.State(_app);
    }

    protected async Task StopServerAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Links a new device id to the employee with this seed code, as RegisterView does.</summary>
    protected static async Task<Employee> RegisterAsync(string code)
    {
        Settings.DeviceId = Guid.NewGuid().ToString();
        var (ok, message) = await Service.RegisterAsync(code);
        Assert.True(ok, message);
        return Service.Employee!;
    }
}
