using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Teltalin.Core;

namespace Teltalin.Views;

/// <summary>The month's attendance: each day with its segments and hours, and the month's stats.</summary>
public partial class AttendanceView : UserControl, IPage
{
    private readonly AttendanceService _service = AttendanceService.Instance;
    /// <summary>
    /// Polls once a minute only while visible. The IsVisibleChanged handler starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(60) };
    private int _loadVersion;

    public AttendanceView()
    {
        InitializeComponent();

        // The previous month's items go first, so a failed load shows its error, not them.
        Month.MonthChanged += async _ =>
        {
            List.ItemsSource = null;
            Stats.Visibility = Visibility.Collapsed;
            await LoadAsync();
        };

        _refresh.Tick += async (_, _) => await LoadAsync();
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

        // A response whose ticket was superseded by a later load is dropped, so a slow reply for a
        // previous month cannot overwrite the current one.
        var version = ++_loadVersion;
        var month = Month.Month;
        // Both requests run at once; the page waits for the pair.
        var daysTask = _service.Api.GetMonthAttendanceAsync(employee.Id, month);
        var statsTask = _service.Api.GetMonthStatsAsync(employee.Id, month);
        var days = await daysTask;
        var stats = await statsTask;
        if (version != _loadVersion) return;

        if (stats.Ok && stats.Value != null)
        {
            Stats.DataContext = stats.Value;
            Stats.Visibility = Visibility.Visible;
        }

        if (days.Ok && days.Value != null)
        {
            List.ItemsSource = days.Value;
            Empty.Visibility = days.Value.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty text doubles as the error message, so it is reset on every successful load.
            EmptyText.Text = "V tomto mesiaci nie sú žiadne záznamy.";
        }
        else if (List.Items.Count == 0)
        {
            EmptyText.Text = days.Message ?? "Dochádzku sa nepodarilo načítať.";
            Empty.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>Shows a day's yyyy-MM-dd key as d.M.</summary>
public sealed class DayDateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        DateTime.TryParseExact(value as string, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day.ToString("d.M.", CultureInfo.InvariantCulture)
            : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
