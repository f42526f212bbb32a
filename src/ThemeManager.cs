/*
 * Switches the interface between dark and light resource dictionaries and keeps native title bars
 * matching. Apply replaces the first merged application dictionary, updates the title bar of each
 * open window and raises Changed; windows loaded later are handled by the class handler that
 * Initialize registers, which must happen before the first window opens. ApplySetting maps "dark"
 * and "light" directly, and any other value uses the Windows setting, with "system" also
 * subscribing once to follow later Windows changes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace Teltalin;

/// <summary>Tmavý a svetlý režim rozhrania.</summary>
public static class ThemeManager
{
    /// <summary>
    /// Dark is assumed until the first Apply call.
    /// </summary>
    public static bool IsDark { get; private set; } = true;
    public static event EventHandler? Changed;

    private static readonly Uri DarkUri = Component("Themes/Dark.xaml");
    private static readonly Uri LightUri = Component("Themes/Light.xaml");

    private static Uri Component(string path) =>
        new($"pack://application:,,,/{typeof(ThemeManager).Assembly.GetName().Name};component/{path}");

    public static void Initialize()
    {
        // Systémovú lištu prispôsobíme režimu pri načítaní každého okna.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => ApplyTitleBar((Window)sender)));
    }

    public static void Apply(bool dark)
    {
        IsDark = dark;
        // Requires the application resources to already hold at least one merged dictionary; slot
        // 0 is the theme dictionary and is replaced, not appended.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = dark ? DarkUri : LightUri
        };
        foreach (Window window in Application.Current.Windows)
        {
            ApplyTitleBar(window);
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void ApplySetting(string theme)
    {
        // Any value other than "dark" or "light" applies the system theme once, but only "system"
        // keeps following later changes; for example "xyz" applies it once without tracking.
        _followSystem = theme == "system";
        Apply(theme switch
        {
            "dark" => true,
            "light" => false,
            _ => SystemIsDark,
        });
        if (_followSystem && !_watching)
        {
            _watching = true;
            // The handler is attached once and never removed; _followSystem switches it off when a
            // later setting is not "system".
            SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                if (_followSystem && e.Category == UserPreferenceCategory.General
                    && SystemIsDark != IsDark)
                {
                    // The event arrives off the UI thread, so Apply is queued on the dispatcher;
                    // the IsDark comparison skips redundant reloads.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => Apply(SystemIsDark)));
                }
            };
        }
    }

    /// <summary>Nastavenie Windows pre tmavé aplikácie (číta AppsUseLightTheme).</summary>
    public static bool SystemIsDark
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // Dark only when the value exists as an integer equal to zero; a missing key or
                // value, or any error, counts as light.
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch
            {
                return false;
            }
        }
    }

    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmUseImmersiveDarkModeOld = 19;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static bool _followSystem;
    private static bool _watching;

    private static void ApplyTitleBar(Window window)
    {
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // The handle is zero before the native window exists; the Loaded class handler applies the
        // title bar later for such windows.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        int dark = IsDark ? 1 : 0;
        try
        {
            // A nonzero HRESULT for the newer attribute id retries with the older one; size 4 is
            // the byte size of the int value.
            if (DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, 4) != 0)
            {
                DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkModeOld, ref dark, 4);
            }
        }
        catch
        {
        }
    }
}
