/*
 * Creates or edits one absence request. The static Open builds the dialog, optionally prefilled
 * from an existing Absence, and returns whether the save succeeded. The three day-type radio
 * buttons choose which input panels are visible. They also decide how OnSave turns the chosen day
 * and fields into a start/end pair: whole days for a full day, one day for a half day, or the day
 * plus parsed times for a time range. OnSave checks the input and sends a single AbsenceRequest
 * through the shared AttendanceService API. It closes with a true result only when the API reports
 * success, and otherwise leaves the message in the error text.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Teltalin.Core;

namespace Teltalin.Views;

/// <summary>Create or edit a leave request — half/full day or a time range.</summary>
public partial class AbsenceDialog : Window
{
    /// <summary>
    /// Null when creating a new request. Otherwise its Id is sent along with the saved request.
    /// </summary>
    private readonly Absence? _existing;

    private AbsenceDialog(Window owner, Absence? existing)
    {
        InitializeComponent();
        Owner = owner;
        _existing = existing;

        EventCombo.ItemsSource = AbsenceEvents.All;

        Heading.Text = existing == null ? "Nová žiadosť o neprítomnosť" : "Upraviť žiadosť";
        SaveButton.Content = existing == null ? "Odoslať" : "Uložiť";

        // End covers at least the start day — changing the start pulls the end along. Attached
        // before an existing request is loaded, so its start sets the end too.
        StartDate.ValueChanged += () =>
        {
            // Example: start set to the 10th while the end is the 8th or empty moves the end to
            // the 10th. A later end date is left alone.
            if (StartDate.Value is { } start && (EndDate.Value == null || EndDate.Value < start))
            {
                EndDate.Value = start;
            }
        };

        if (existing != null)
        {
            // Stored timestamps are UTC — day/time granularity is shown in local time.
            var start = existing.StartDate.ToLocalTime();
            var end = existing.EndDate.ToLocalTime();
            EventCombo.SelectedValue = existing.Event;
            Note.Text = existing.Note ?? "";
            StartDate.Value = start.Date;
            // Only full-day requests load their stored end date, and this overrides the end that
            // the StartDate handler had just set to the start day. Half-day and time-range
            // requests keep only the start day.
            switch (existing.DayType)
            {
                case "half_day":
                    HalfDay.IsChecked = true;
                    // Index 1 is the afternoon item. Any other stored period, including null,
                    // selects index 0.
                    HalfCombo.SelectedIndex = existing.HalfDayPeriod == "afternoon" ? 1 : 0;
                    break;
                case "time_range":
                    TimeRange.IsChecked = true;
                    StartTime.Text = start.ToString("HH:mm");
                    EndTime.Text = end.ToString("HH:mm");
                    break;
                default:
                    EndDate.Value = end.Date;
                    break;
            }
        }

        Loaded += (_, _) => EventCombo.Focus();
    }

    /// <summary>Returns true when the request was saved and the list should reload.</summary>
    public static bool Open(Window owner, Absence? existing)
    {
        return new AbsenceDialog(owner, existing).ShowDialog() == true;
    }

    private void OnDayTypeChanged(object sender, RoutedEventArgs e)
    {
        // Returns early while EndPanel is still null, so the handler does nothing before the named
        // panels are available.
        if (EndPanel == null) return;
        EndPanel.Visibility = FullDay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HalfPanel.Visibility = HalfDay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TimePanel.Visibility = TimeRange.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        StartLabel.Text = FullDay.IsChecked == true ? "Od" : "Deň";
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        var employee = AttendanceService.Instance.Employee;
        // Without a signed-in employee the click is ignored and no error is shown.
        if (employee == null) return;

        if (EventCombo.SelectedValue is not string ev)
        {
            ShowError("Vyberte typ neprítomnosti.");
            return;
        }
        if (StartDate.Value is not { } startDay)
        {
            ShowError("Vyberte dátum.");
            return;
        }

        DateTime start, end;
        string dayType;
        string? halfDayPeriod = null;

        if (FullDay.IsChecked == true)
        {
            if (EndDate.Value is not { } endDay)
            {
                ShowError("Vyberte dátum konca.");
                return;
            }
            if (endDay < startDay)
            {
                ShowError("Dátum konca musí byť rovnaký alebo neskorší ako dátum začiatku.");
                return;
            }
            start = startDay;
            end = endDay;
            dayType = "full_day";
        }
        else if (HalfDay.IsChecked == true)
        {
            // A half day sends the same day as both start and end. The period comes from the
            // selected item's Tag and falls back to "morning" when nothing usable is selected.
            start = end = startDay;
            dayType = "half_day";
            halfDayPeriod = (HalfCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "morning";
        }
        else
        {
            if (!TryTime(StartTime.Text, out var from) || !TryTime(EndTime.Text, out var to))
            {
                ShowError("Zadajte čas vo formáte HH:mm (napr. 9:30).");
                return;
            }
            // Equal times are rejected too, so 9:30 to 9:30 fails.
            if (to <= from)
            {
                ShowError("Čas konca musí byť po čase začiatku.");
                return;
            }
            // The chosen day at midnight plus the parsed time, so 9:30 gives 09:30 on that day.
            start = startDay + from;
            end = startDay + to;
            dayType = "time_range";
        }

        // Disabled for the duration of the API call so that repeated clicks cannot send the
        // request twice.
        SaveButton.IsEnabled = false;
        Error.Visibility = Visibility.Collapsed;
        var note = Note.Text.Trim();
        var result = await AttendanceService.Instance.Api.SaveAbsenceAsync(new AbsenceRequest(
            employee.Id, _existing?.Id, ev, start, end,
            note.Length == 0 ? null : note, dayType, halfDayPeriod));
        // Re-enabled before the result is checked, so a failed save can be retried.
        SaveButton.IsEnabled = true;

        if (result.Ok)
        {
            // Setting DialogResult closes the dialog and makes ShowDialog, and therefore Open,
            // return true.
            DialogResult = true;
        }
        else
        {
            ShowError(result.Message ?? "Žiadosť sa nepodarilo uložiť.");
        }
    }

    private static bool TryTime(string text, out TimeSpan time)
    {
        // Accepts a one- or two-digit hour, such as "9:30" or "09:30", after trimming. The result
        // must also be under a full day.
        return TimeSpan.TryParseExact(text.Trim(), ["h\\:mm", "hh\\:mm"],
                   CultureInfo.InvariantCulture, out time)
               && time < TimeSpan.FromDays(1);
    }

    private void ShowError(string message)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
    }
}
