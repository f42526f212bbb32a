/*
 * Shows a month picker strip: previous and next buttons, a month label and a button to jump back
 * to the current month. Every button routes through the Month setter, which snaps the value to the
 * first of its month, refreshes the label and raises MonthChanged only when the month really
 * differs.
 */
using Teltalin.Core;
using Material.Icons;
using System.Windows;
using System.Windows.Controls;

namespace Teltalin.Views;

/// <summary>Previous · Month Year · Today.</summary>
public sealed class MonthSelector : StackPanel
{
    private readonly TextBlock _label;
    private readonly Button _today;
    /// <summary>
    /// Always the first day of a month; starting at the current month lets the constructor's Update
    /// fill the label without raising MonthChanged.
    /// </summary>
    private DateTime _month = CurrentMonth;

    public MonthSelector()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;

        var previous = new Button { ToolTip = "Predchádzajúci mesiac", Style = (Style)Application.Current.FindResource("ToolButton") };
        Ui.SetIcon(previous, MaterialIconKind.ChevronLeft);
        previous.Click += (_, _) => Month = Month.AddMonths(-1);

        _label = new TextBlock
        {
            Width = 130,
            TextAlignment = TextAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        var next = new Button { ToolTip = "Nasledujúci mesiac", Style = (Style)Application.Current.FindResource("ToolButton") };
        Ui.SetIcon(next, MaterialIconKind.ChevronRight);
        next.Click += (_, _) => Month = Month.AddMonths(1);

        _today = new Button { Content = "Tento mesiac", Margin = new Thickness(8, 0, 0, 0) };
        _today.Click += (_, _) => Month = CurrentMonth;

        Children.Add(previous);
        Children.Add(_label);
        Children.Add(next);
        Children.Add(_today);
        Update();
    }

    private static DateTime CurrentMonth => new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public DateTime Month
    {
        get => _month;
        set
        {
            // For example, 15 March becomes 1 March, so any day of the shown month compares equal
            // and returns early.
            var month = new DateTime(value.Year, value.Month, 1);
            if (month == _month) return;
            _month = month;
            Update();
            MonthChanged?.Invoke(month);
        }
    }

    public event Action<DateTime>? MonthChanged;

    private void Update()
    {
        _label.Text = _month.ToString("MMMM yyyy", Formats.Sk).Capitalize();
        // Hidden rather than Collapsed keeps the button's space, so the strip does not shift.
        _today.Visibility = _month == CurrentMonth ? Visibility.Hidden : Visibility.Visible;
    }
}
