using System.Windows.Controls;

namespace Teltalin.Views;

/// <summary>A date field for AbsenceDialog: the DatePicker's date as Value.</summary>
public sealed class DateBox : DatePicker
{
    public DateBox()
    {
        SelectedDateChanged += (_, _) => ValueChanged?.Invoke();
    }

    public DateTime? Value
    {
        get => SelectedDate;
        set => SelectedDate = value;
    }

    public event Action? ValueChanged;
}
