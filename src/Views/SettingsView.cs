/*
 * Backs the settings page by copying AppSettings.Current into the checkboxes and combo boxes in
 * Load and writing each user change back through the handlers, each of which calls Save. Load runs
 * at construction, when the page is shown and on TrayIcon.SettingsChanged. It raises the _loading
 * flag so the handlers ignore the control events its own assignments cause. Update status comes
 * from UpdateService and is redrawn on every PropertyChanged. The static Changed event fires after
 * attendance-related settings are saved.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Teltalin.Core;

namespace Teltalin.Views;

public partial class SettingsView : UserControl, IPage
{
    /// <summary>
    /// Raised after the auto check-in/out options, notifications or the lock grace value are saved;
    /// theme, auto-update and startup changes do not raise it.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// True only while Load fills the controls, so handlers skip writing the values they are being
    /// given back into settings.
    /// </summary>
    private bool _loading;

    public SettingsView()
    {
        InitializeComponent();

        TrayIcon.SettingsChanged += Load;
        UpdateService.Instance.PropertyChanged += (_, _) => ShowUpdateState();
        Load();
    }

    public void OnShown() => Load();

    private void Load()
    {
        _loading = true;

        var s = AppSettings.Current;
        InLogon.IsChecked = s.AutoCheckInOnLogon;
        InResume.IsChecked = s.AutoCheckInOnResume;
        InUnlock.IsChecked = s.AutoCheckInOnUnlock;
        Workdays.IsChecked = s.AutoOnlyOnWorkdays;

        OutSleep.IsChecked = s.AutoCheckOutOnSleep;
        OutShutdown.IsChecked = s.AutoCheckOutOnShutdown;
        OutLock.IsChecked = s.AutoCheckOutOnLock;

        Notifications.IsChecked = s.ShowNotifications;
        Startup.IsChecked = AutoStart.IsEnabled;

        // Matches a combo item whose Tag text equals LockGraceMinutes as text, so tags must be
        // integer strings; with no match the fourth item is selected.
        Grace.SelectedItem = Grace.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == s.LockGraceMinutes.ToString())
            ?? Grace.Items[3];

        // Falls back to the first theme item when no Tag equals the stored theme.
        Theme.SelectedItem = Theme.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == s.Theme)
            ?? Theme.Items[0];

        DeviceName.Text = AttendanceService.Instance.DeviceTitle;
        DeviceId.Text = s.DeviceId;
        Server.Text = s.ApiBaseUrl;
        Version.Text = UpdateService.CurrentText;

        AutoUpdate.IsChecked = s.AutoUpdate;
        ShowUpdateState();

        // Runs before _loading is cleared, so dependent controls are enabled to match the stored
        // values.
        UpdateEnabled();
        _loading = false;
    }

    /// <summary>
    /// Maps UpdateService.State to a status line and detail line, then shows the progress bar only
    /// while downloading, the install button only when Ready, and the notes only when Ready with
    /// non-empty notes.
    /// </summary>
    private void ShowUpdateState()
    {
        var update = UpdateService.Instance;
        var current = UpdateService.CurrentText;

        (UpdateStatus.Text, UpdateDetail.Text) = update.State switch
        {
            UpdateState.Checking => ("Kontrolujem aktualizácie…", $"Nainštalovaná verzia {current}"),
            UpdateState.UpToDate => ("Máte najnovšiu verziu", $"Verzia {current}"),
            UpdateState.Downloading => ($"Sťahujem verziu {update.AvailableText}…", $"{update.Progress} %"),
            UpdateState.Ready => ($"Dostupná nová verzia {update.AvailableText}", $"Nainštalovaná verzia {current}. Aplikácia sa po aktualizácii sama znova spustí."),
            UpdateState.Installing => ($"Inštalujem verziu {update.AvailableText}…", "Aplikácia sa o chvíľu znova spustí."),
            UpdateState.Failed => ("Aktualizácia zlyhala", update.Error ?? ""),
            _ => ($"Verzia {current}", "Aktualizácie sa kontrolujú automaticky."),
        };

        UpdateProgress.Visibility = update.State == UpdateState.Downloading ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgress.Value = update.Progress;

        InstallUpdateButton.Visibility = update.State == UpdateState.Ready ? Visibility.Visible : Visibility.Collapsed;
        InstallUpdateButton.Content = $"Aktualizovať na {update.AvailableText}";

        // Manual checks are blocked while a check, download or install is already running.
        CheckUpdateButton.IsEnabled = update.State is not (UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing);

        UpdateNotes.Text = update.Notes;
        UpdateNotes.Visibility = update.State == UpdateState.Ready && !string.IsNullOrEmpty(update.Notes)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e) => await UpdateService.Instance.CheckAsync(manual: true);

    private void OnInstallUpdate(object sender, RoutedEventArgs e) => UpdateService.Instance.Install();

    private void OnAutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        AppSettings.Current.AutoUpdate = AutoUpdate.IsChecked == true;
        AppSettings.Current.Save();
    }

    /// <summary>
    /// Reads AppSettings, not the checkboxes, so it must run after new values are written; the
    /// grace choice applies only when lock or unlock automation is on.
    /// </summary>
    private void UpdateEnabled()
    {
        var settings = AppSettings.Current;
        Grace.IsEnabled = settings.AutoCheckOutOnLock || settings.AutoCheckInOnUnlock;
        Workdays.IsEnabled = settings.AnyAutoCheckIn;
    }

    /// <summary>
    /// Shared handler for all eight option checkboxes, so it rewrites every option from the
    /// controls whatever was clicked.
    /// </summary>
    private void OnChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        var s = AppSettings.Current;
        s.AutoCheckInOnLogon = InLogon.IsChecked == true;
        s.AutoCheckInOnResume = InResume.IsChecked == true;
        s.AutoCheckInOnUnlock = InUnlock.IsChecked == true;
        s.AutoOnlyOnWorkdays = Workdays.IsChecked == true;
        s.AutoCheckOutOnSleep = OutSleep.IsChecked == true;
        s.AutoCheckOutOnShutdown = OutShutdown.IsChecked == true;
        s.AutoCheckOutOnLock = OutLock.IsChecked == true;
        s.ShowNotifications = Notifications.IsChecked == true;

        // Only when the logon checkbox itself is turned on does it also enable auto-start, since
        // check-in on logon depends on the app launching with Windows.
        if (sender == InLogon && s.AutoCheckInOnLogon && !AutoStart.IsEnabled)
        {
            AutoStart.Set(true);
            Startup.IsChecked = true;
        }

        s.Save();
        UpdateEnabled();
        Changed?.Invoke();
    }

    private void OnGraceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected item's Tag is parsed as an int, e.g. Tag "5" stores LockGraceMinutes = 5.
        if (_loading || Grace.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        AppSettings.Current.LockGraceMinutes = int.Parse(tag);
        AppSettings.Current.Save();
        Changed?.Invoke();
    }

    private void OnStartupChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        AutoStart.Set(Startup.IsChecked == true);

        // Turning auto-start off while check-in on logon stays enabled only warns; the logon
        // option is left as it is.
        if (Startup.IsChecked != true && AppSettings.Current.AutoCheckInOnLogon)
        {
            Dialog.Show(Window.GetWindow(this),
                "Automatický príchod po zapnutí PC",
                "Bez spúšťania pri štarte Windows sa príchod po zapnutí PC nezaznamená, kým aplikáciu nespustíte ručne.",
                NotifyKind.Warning);
        }
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || Theme.SelectedItem is not ComboBoxItem { Tag: string theme }) return;
        AppSettings.Current.Theme = theme;
        AppSettings.Current.Save();
        ThemeManager.ApplySetting(theme);
    }

    private void OnCopyId(object sender, RoutedEventArgs e)
    {
        // Any exception from Clipboard.SetText is swallowed, so a failed copy does nothing
        // visible.
        try { Clipboard.SetText(AppSettings.Current.DeviceId); }
        catch { }
    }

    private async void OnSync(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // The clicked button stays disabled until the refresh finishes, which stops overlapping
        // refreshes from repeat clicks.
        button.IsEnabled = false;
        await AttendanceService.Instance.RefreshAsync();
        button.IsEnabled = true;
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        // Writes an entry first when the log file is missing, so the shell has a file to open.
        if (!File.Exists(Log.FilePath)) Log.Info("Denník vytvorený");
        Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true });
    }
}
