using Teltalin.Core;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Teltalin;

/// <summary>Ikona v oblasti oznámení: klik otvorí okno, menu prepína automatické pravidlá.</summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>Raised after a menu item changed an automatic rule in AppSettings.</summary>
    public static event Action? SettingsChanged;

    /// <summary>Same texts as HomeView's list of active rules.</summary>
    private static readonly (string Text, Func<AppSettings, bool> Get, Action<AppSettings, bool> Set)[] Rules =
    [
        ("Príchod po prihlásení do Windows", s => s.AutoCheckInOnLogon, (s, v) => s.AutoCheckInOnLogon = v),
        ("Príchod po prebudení zo spánku", s => s.AutoCheckInOnResume, (s, v) => s.AutoCheckInOnResume = v),
        ("Príchod po odomknutí PC", s => s.AutoCheckInOnUnlock, (s, v) => s.AutoCheckInOnUnlock = v),
        ("Odchod pri uspaní", s => s.AutoCheckOutOnSleep, (s, v) => s.AutoCheckOutOnSleep = v),
        ("Odchod pri vypnutí / odhlásení", s => s.AutoCheckOutOnShutdown, (s, v) => s.AutoCheckOutOnShutdown = v),
        ("Odchod pri zamknutí PC", s => s.AutoCheckOutOnLock, (s, v) => s.AutoCheckOutOnLock = v),
    ];

    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu = new();

    public TrayIcon(Action show, Action exit)
    {
        var items = new List<(Forms.ToolStripMenuItem Item, Func<AppSettings, bool> Get)>();
        foreach (var (text, get, set) in Rules)
        {
            var item = new Forms.ToolStripMenuItem(text);
            item.Click += (_, _) =>
            {
                var settings = AppSettings.Current;
                set(settings, !get(settings));
                // As on the settings page: a check-in on logon only happens if the app starts with Windows.
                if (text == Rules[0].Text && settings.AutoCheckInOnLogon && !AutoStart.IsEnabled) AutoStart.Set(true);
                settings.Save();
                SettingsChanged?.Invoke();
            };
            items.Add((item, get));
            _menu.Items.Add(item);
        }
        // The settings page can change the rules too, so the checks are read again on every open.
        _menu.Opening += (_, _) =>
        {
            foreach (var (item, get) in items) item.Checked = get(AppSettings.Current);
        };
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add("Otvoriť Teltalin", null, (_, _) => show());
        _menu.Items.Add("Ukončiť", null, (_, _) => exit());

        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Teltalin",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        // The right button opens the menu by itself.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) show();
        };
    }

    public void ShowBalloon(string title, string text)
    {
        _icon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the tray at once instead of when the mouse passes it.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    private static Drawing.Icon LoadIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } path && Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
            {
                return icon;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Ikonu aplikácie sa nepodarilo načítať: " + ex.Message);
        }
        return Drawing.SystemIcons.Application;
    }
}
