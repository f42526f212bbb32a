using System.Windows;
using System.Windows.Controls;
using Material.Icons;
using Material.Icons.WPF;

namespace Teltalin.Views;

public static class Ui
{
    /// <summary>Puts the icon before the button's text; callers reset Content to the plain text first.</summary>
    public static void SetIcon(Button button, MaterialIconKind kind)
    {
        // No Foreground is set: the icon inherits the button's, like the text beside it.
        var icon = new MaterialIcon { Kind = kind, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        if (button.Content is string { Length: > 0 } text)
        {
            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    icon,
                    new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                },
            };
        }
        else
        {
            button.Content = icon;
        }
    }
}
