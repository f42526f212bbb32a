/*
 * Shows borderless, topmost toast windows that never take focus, stacked upward from the
 * bottom-right corner of the work area with the newest at the bottom. The static Open list is the
 * shared state: Show adds a toast and rearranges, and each toast's Closed handler removes it and
 * rearranges the rest. A toast closes after eight seconds, pauses while hovered, and a click
 * closes it and then runs its callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Teltalin.Core;
using Material.Icons;
using Material.Icons.WPF;

namespace Teltalin;

/// <summary>
/// Vlastná notifikácia v pravom dolnom rohu.
/// </summary>
public sealed class NotificationToast : Window
{
    /// <summary>
    /// Ordered oldest first; Arrange relies on this order for stacking.
    /// </summary>
    private static readonly List<NotificationToast> Open = new();
    private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(8);
    private const int MaxOpen = 4;

    public static void Show(string title, string text, NotifyKind kind, Action? onClick = null)
    {
        // At four open toasts the oldest closes; its Closed handler removes it from Open before
        // the new one is added, keeping the count at four or fewer.
        if (Open.Count >= MaxOpen)
        {
            Open[0].Close();
        }
        NotificationToast toast = new(title, text, kind, onClick);
        Open.Add(toast);
        // Shown before Arrange, because ActualWidth and ActualHeight are known only once the
        // window exists and is laid out.
        toast.Show();
        Arrange();
    }

    private NotificationToast(string title, string text, NotifyKind kind, Action? onClick)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Cursor = Cursors.Hand;

        (MaterialIconKind icon, string accent) = Look(kind);

        MaterialIcon symbol = new()
        {
            Kind = icon,
            Width = 22,
            Height = 22,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Resource references rather than fixed brushes let colours change when ThemeManager swaps
        // the theme dictionary while a toast is open.
        symbol.SetResourceReference(Control.ForegroundProperty, accent);

        TextBlock head = new()
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
        };
        head.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");

        TextBlock body = new() { Text = text, TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");

        TextBlock caption = new() { Text = "Teltalin", FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSubtle");

        DockPanel.SetDock(symbol, Dock.Left);
        Border toast = new()
        {
            Width = 340,
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(4),
            Child = new DockPanel { Children = { symbol, new StackPanel { Children = { head, body, caption } } } },
        };
        toast.SetResourceReference(Border.BackgroundProperty, "Brush.Menu");
        toast.SetResourceReference(Border.BorderBrushProperty, accent);
        Content = toast;

        MouseLeftButtonUp += (_, _) =>
        {
            // Closing first removes the toast from Open before the callback runs, so a callback
            // that shows another toast sees the updated list.
            Close();
            onClick?.Invoke();
        };

        DispatcherTimer timer = new() { Interval = ShowTime };
        timer.Tick += (_, _) => Close();
        Loaded += (_, _) => timer.Start();
        MouseEnter += (_, _) => timer.Stop();
        // Leaving restarts the timer with the full interval, so the toast stays eight seconds
        // after the pointer leaves.
        MouseLeave += (_, _) => timer.Start();
        Closed += (_, _) =>
        {
            timer.Stop();
            Open.Remove(this);
            Arrange();
        };
    }

    /// <summary>The icon and accent brush of a kind; Dialog uses them too.</summary>
    internal static (MaterialIconKind Icon, string Accent) Look(NotifyKind kind) => kind switch
    {
        NotifyKind.Success => (MaterialIconKind.CheckCircleOutline, "Brush.Success"),
        NotifyKind.Warning => (MaterialIconKind.AlertOutline, "Brush.Warning"),
        NotifyKind.Error => (MaterialIconKind.CloseCircleOutline, "Brush.Error"),
        _ => (MaterialIconKind.InformationOutline, "Brush.Accent"),
    };

    private static void Arrange()
    {
        // WorkArea excludes the taskbar. For example, with its right edge at 1920 and bottom at
        // 1040, a newest toast 340 by 80 gets Left 1568 and Top 948, and the next older one ends
        // at 940.
        Rect area = SystemParameters.WorkArea;
        double bottom = area.Bottom - 12;
        for (int i = Open.Count - 1; i >= 0; i--)
        {
            NotificationToast toast = Open[i];
            toast.UpdateLayout();
            toast.Left = area.Right - toast.ActualWidth - 12;
            toast.Top = bottom - toast.ActualHeight;
            bottom = toast.Top - 8;
        }
    }
}
