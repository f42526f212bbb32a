/*
 * Lists the signed-in employee's absences for the month selected in Month. The list reloads on a
 * month change, when the page is shown, every 60 seconds while the page is visible, and after a
 * create, edit or delete. Every reload goes through LoadAsync, whose version counter lets only the
 * newest load update the list. Create and edit open AbsenceDialog and reload only when it reports
 * a save. Delete asks for confirmation and then reloads whether or not the deletion succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Teltalin.Core;

namespace Teltalin.Views;

/// <summary>Vacation, sick days and other planned absences, with request and management.</summary>
public partial class AbsencesView : UserControl, IPage
{
    private readonly AttendanceService _service = AttendanceService.Instance;
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Bumped at the start of each load. A response whose version no longer matches was overtaken
    /// by a later load and is discarded.
    /// </summary>
    private int _loadVersion;

    public AbsencesView()
    {
        InitializeComponent();

        // The previous month's items go first, so a failed load shows its error, not them.
        Month.MonthChanged += async _ =>
        {
            List.ItemsSource = null;
            await LoadAsync();
        };

        _refresh.Tick += async (_, _) => await LoadAsync();
        // Polling runs only while the page is visible and stops when it is hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _refresh.Start();
            else _refresh.Stop();
        };
    }

    public async void OnShown()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var employee = _service.Employee;
        if (employee == null) return;

        var version = ++_loadVersion;
        var result = await _service.Api.GetAbsencesAsync(employee.Id, Month.Month);
        // Example: switching months while the previous month's request is still pending makes that
        // older response arrive with a stale version, so it is ignored.
        if (version != _loadVersion) return;

        if (result.Ok && result.Value != null)
        {
            List.ItemsSource = result.Value;
            Empty.Visibility = result.Value.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = "V tomto mesiaci nemáte žiadne žiadosti.";
        }
        else if (List.Items.Count == 0)
        {
            EmptyText.Text = result.Message ?? "Žiadosti sa nepodarilo načítať.";
            Empty.Visibility = Visibility.Visible;
        }
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        if (AbsenceDialog.Open(Window.GetWindow(this)!, null)) await LoadAsync();
    }

    private async void OnEdit(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Absence absence) return;
        if (AbsenceDialog.Open(Window.GetWindow(this)!, absence)) await LoadAsync();
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Absence absence) return;
        var employee = _service.Employee;
        if (employee == null) return;

        var owner = Window.GetWindow(this)!;
        if (!Dialog.Confirm(owner, "Zmazať žiadosť?",
                $"Naozaj chcete zmazať žiadosť „{absence.EventLabel}“ ({absence.RangeLabel})?",
                "Zmazať", danger: true))
        {
            return;
        }
        var result = await _service.Api.DeleteAbsenceAsync(employee.Id, absence.Id);
        if (!result.Ok) Dialog.Show(owner, "Žiadosť sa nepodarilo zmazať", result.Message ?? "Neznáma chyba.", NotifyKind.Error);
        // Reloads even after a failed delete, so the list reflects the server's current state.
        await LoadAsync();
    }
}
