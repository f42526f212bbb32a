/*
 * Runs the tray application's lifetime. A session-local named mutex allows one instance, and a
 * second start only signals the named event so the running instance shows its window, then quits.
 * Startup loads settings and theme, wires the attendance and update services to toasts, creates
 * the main window without showing it, hooks its message loop for session end, and forwards power
 * and lock events to the attendance service on the dispatcher. ExitApplication, guarded by
 * _exiting, stops the service, runs Cleanup and shuts down, after which OnExit releases the mutex
 * and event.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Teltalin.Core;
using Teltalin.Views;
using Microsoft.Win32;

namespace Teltalin;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes both kernel object names to the current logon session, so each
    /// signed-in user gets a separate single instance.
    /// </summary>
    private const string MutexName = @"Local\Teltalin.SingleInstance";
    private const string ShowEventName = @"Local\Teltalin.ShowWindow";

    private Mutex? _mutex;
    /// <summary>
    /// True only when this process acquired the mutex; OnExit releases it only then, because
    /// releasing a mutex it does not own throws.
    /// </summary>
    private bool _ownsMutex;
    private EventWaitHandle? _showEvent;
    private TrayIcon? _tray;
    private MainWindow? _window;
    /// <summary>
    /// Set once exit begins; it stops ExitApplication from running twice and makes WndProc ignore
    /// later end-session queries.
    /// </summary>
    private bool _exiting;

    public const string UpdatedArgument = "--updated";

    private const int WmQueryEndSession = 0x0011;
    /// <summary>
    /// The ENDSESSION_CLOSEAPP flag bit in the lParam of WM_QUERYENDSESSION.
    /// </summary>
    private const long EndSessionCloseApp = 1;

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool ShutdownBlockReasonCreate(nint hWnd, string reason);

    [DllImport("user32.dll")]
    private static extern bool ShutdownBlockReasonDestroy(nint hWnd);

    public new static App Current => (App)Application.Current;

    public App()
    {
        // Prispôsobenie lišty okien sa musí zaregistrovať skôr, ako sa otvorí prvé okno.
        ThemeManager.Initialize();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Po aktualizácii mohla ešte bežať stará verzia; počkáme, kým sa ukončí.
        _mutex = new Mutex(false, MutexName);
        // An updated start both waits for the mutex and stays hidden.
        bool updated = e.Args.Contains(UpdatedArgument, StringComparer.OrdinalIgnoreCase);
        try
        {
            // A normal start waits zero time, so a running instance makes WaitOne return false at
            // once; a post-update start waits up to 20 seconds for the old process to release the
            // mutex.
            _ownsMutex = _mutex.WaitOne(updated ? TimeSpan.FromSeconds(20) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex belonged to a process that ended without releasing it; this
            // thread still acquires it, so it counts as owned.
            _ownsMutex = true;
        }

        if (!_ownsMutex)
        {
            // Wakes the running instance; any failure, such as the event not existing yet, is
            // ignored because this process quits either way.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); }
            catch { }
            Shutdown();
            return;
        }

        // AutoReset lets each Set trigger one show, and the registration with executeOnlyOnce
        // false keeps waiting for every later start. The callback runs on a thread-pool thread, so
        // it marshals ShowMainWindow to the UI thread.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
            Dispatcher.BeginInvoke(new Action(ShowMainWindow)), null, Timeout.Infinite, false);

        // Softvérové vykresľovanie nepotrebuje GPU.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        // Both handlers log and mark the exception handled, so UI-thread and unobserved task
        // exceptions do not end the process.
        DispatcherUnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Nespracovaná výnimka úlohy", args.Exception);
            args.SetObserved();
        };

        // Settings must load before the theme, autostart and services read AppSettings.Current.
        AppSettings.Load();
        ThemeManager.ApplySetting(AppSettings.Current.Theme);
        if (e.Args.Contains("--enable-autostart", StringComparer.OrdinalIgnoreCase))
        {
            AutoStart.Set(true);
        }
        AutoStart.Refresh();

        bool autostart = e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase);

        AttendanceService service = AttendanceService.Instance;
        service.Notified += (title, message, kind) =>
            NotificationToast.Show(title, message, kind, ShowMainWindow);

        // EnsureHandle creates the native window without showing it, so the hook receives
        // WM_QUERYENDSESSION even when the window is never shown.
        _window = new MainWindow();
        // Odchyt konca relácie (odhlásenie / vypnutie PC).
        HwndSource.FromHwnd(new WindowInteropHelper(_window).EnsureHandle())?
            .AddHook(WndProc);

        // Ikona musí existovať čo najskôr — inak pri starte s Windowsmi chvíľu chýba.
        _tray = new TrayIcon(ShowMainWindow, ExitApplication);
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;

        service.Start(autostart);

        UpdateService updates = UpdateService.Instance;
        // Delegates let UpdateService check visibility and request exit through this class.
        updates.IsWindowVisible = () => _window?.IsVisible ?? false;
        updates.ExitForUpdate = ExitApplication;
        updates.UpdateReady += version => NotificationToast.Show(
            "Dostupná nová verzia", $"Teltalin {version} je pripravené. Kliknite pre inštaláciu.", NotifyKind.Info, ShowUpdate);
        updates.Start();

        if (updated)
        {
            Log.Info("Aktualizované na verziu " + UpdateService.CurrentText);
            NotificationToast.Show("Teltalin aktualizované",
                "Nainštalovaná verzia " + UpdateService.CurrentText + ".", NotifyKind.Success, ShowMainWindow);
        }

        // Pri štarte s Windowsmi a po aktualizácii sa okno neukazuje; vtedy sa uvoľní pamäť.
        if (!autostart && !updated)
        {
            ShowMainWindow();
            return;
        }
        // Reached only for autostart or post-update starts, where the window stays hidden.
        TrimMemory();
    }

    /// <summary>Zobrazí okno na stránke aktualizácií (z notifikácie).</summary>
    public void ShowUpdate()
    {
        ShowMainWindow();
        _window?.NavigateToSettings();
    }

    public void ShowMainWindow()
    {
        if (_window == null)
        {
            return;
        }
        if (!_window.IsVisible)
        {
            _window.Show();
        }
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
        // Setting Topmost on and then off raises the window above other applications' windows
        // without leaving it pinned on top.
        _window.Topmost = true;
        _window.Topmost = false;
        _window.Focus();
    }

    public void HideMainWindow()
    {
        _window?.Hide();
        // Po skrytí okna sa uvoľní pamäť.
        TrimMemory();

        // The balloon appears only the first time the window is hidden; the flag is saved at once
        // so later runs skip it.
        if (!AppSettings.Current.TrayHintShown)
        {
            AppSettings.Current.TrayHintShown = true;
            AppSettings.Current.Save();
            _tray?.ShowBalloon("Teltalin beží ďalej na pozadí",
                "Automatická dochádzka funguje aj so zatvoreným oknom. Aplikáciu ukončíte z menu ikony v oblasti oznámení.");
        }
    }

    public void ExitApplication()
    {
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        // The service shuts down before the tray and event hooks are removed and the dispatcher
        // stops.
        AttendanceService.Instance.Shutdown();
        Cleanup();
        Shutdown();
    }

    private void Cleanup()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _tray?.Dispose();
        // Nulling the tray makes a second Cleanup call, as after WndProc, skip disposing it again.
        _tray = null;
        _window?.SaveBounds();
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Resume:
                // SystemEvents raises these on another thread; resume is queued asynchronously to
                // the UI thread.
                Dispatcher.BeginInvoke(new Action(() => AttendanceService.Instance.OnResume()));
                break;
            // Suspend uses synchronous Invoke, so this handler returns only after OnSuspend has
            // finished.
            case PowerModes.Suspend:
                // Zápis musí dobehnúť skôr, než sa počítač uspí.
                Dispatcher.Invoke(new Action(() => AttendanceService.Instance.OnSuspend()));
                break;
        }
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                Dispatcher.BeginInvoke(new Action(() => AttendanceService.Instance.OnLock()));
                break;
            case SessionSwitchReason.SessionUnlock:
                Dispatcher.BeginInvoke(new Action(() => AttendanceService.Instance.OnUnlock()));
                break;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The hook never sets handled, so WPF still processes every message normally and the
        // returned value is ignored.
        if (msg != WmQueryEndSession || _exiting)
        {
            return IntPtr.Zero;
        }

        // Bit ENDSESSION_CLOSEAPP: aplikáciu zatvára systém (napr. pri aktualizácii)
        // a relácia nekončí — aplikácia sa ukončí bez zaznamenania odchodu.
        if ((lParam.ToInt64() & EndSessionCloseApp) != 0)
        {
            Log.Info("Ukončenie aplikácie systémom (aktualizácia) - bez odchodu");
            ExitApplication();
            return IntPtr.Zero;
        }

        // Set before the check-out work so further queries during the blocking call are ignored.
        _exiting = true;

        // Počas zaznamenávania odchodu požiadame Windows o odklad konca relácie.
        bool blocking = AppSettings.Current.AutoCheckOutOnShutdown
            && ShutdownBlockReasonCreate(hwnd, "Teltalin zaznamenáva odchod…");
        try
        {
            AttendanceService.Instance.OnSessionEnding();
        }
        finally
        {
            // Released in finally even when OnSessionEnding throws; Shutdown is not called here,
            // only Cleanup.
            if (blocking)
            {
                ShutdownBlockReasonDestroy(hwnd);
            }
            Cleanup();
        }
        return IntPtr.Zero;
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Nespracovaná výnimka", e.Exception);
        // Marking it handled keeps the dispatcher and the application running.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _showEvent?.Dispose();
        if (_ownsMutex)
        {
            // Errors from releasing are swallowed so disposal and base.OnExit still run.
            try { _mutex?.ReleaseMutex(); } catch { }
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Plné GC a orezanie pracovnej sady procesu uvoľní nepoužívanú pamäť.
    /// </summary>
    private void TrimMemory()
    {
        // ApplicationIdle priority delays the work until the dispatcher has nothing else queued;
        // passing -1 for both sizes asks Windows to remove as many pages as possible from the
        // working set.
        Dispatcher.BeginInvoke(() =>
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
