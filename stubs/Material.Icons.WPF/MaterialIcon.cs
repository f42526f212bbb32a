// Stand-in for the Material.Icons.WPF package, which is not served here: only the MaterialIcon
// control that the app uses, drawing the path data of the served Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Material.Icons.WPF;

/// <summary>One Material Design icon, filled with Foreground and scaled to the control's size.</summary>
public class MaterialIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(MaterialIconKind), typeof(MaterialIcon),
        new FrameworkPropertyMetadata(default(MaterialIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static MaterialIcon()
    {
        // Foreground is inherited, so a repaint follows when it changes on a parent.
        ForegroundProperty.OverrideMetadata(typeof(MaterialIcon),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public MaterialIconKind Kind
    {
        get => (MaterialIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Without an explicit size the icon takes its native 24×24.
        double w = double.IsInfinity(constraint.Width) ? 24 : Math.Min(24, constraint.Width);
        double h = double.IsInfinity(constraint.Height) ? 24 : Math.Min(24, constraint.Height);
        return new Size(w, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(Kind)).Clone();
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        // The path lies in a 24×24 box; it is scaled to fit and centred.
        var scale = size / 24;
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(scale, scale));
        group.Children.Add(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        geometry.Transform = group;
        dc.DrawGeometry(Foreground, null, geometry);
    }
}
