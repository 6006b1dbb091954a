using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WelveLio.Pdf;
using Windows.UI;

namespace WelveLio.Win;

/// <summary>
/// Presentational wrap around a live StampPreview: a soft drop shadow, a workspace-palette desk and a
/// subtle tilt. Pure UI composition — the chip itself is added unchanged on top of the shadow.
/// </summary>
internal static class StampStage
{
    /// <summary>
    /// Tilt is in degrees and becomes the RotateTransform angle. The chip is added as a child of
    /// the returned container, so it must not already have a parent.
    /// White lays the chip on plain white paper instead of the desk.
    /// </summary>
    public static FrameworkElement Wrap(FrameworkElement chip, StampTheme theme, double tilt = 0, bool wide = false, bool white = false)
    {
        string label = L10n.Get(StampThemes.TitleKey(theme));
        string stageName = string.Format(L10n.Get("a11y_stamp_preview"), label);
        AutomationProperties.SetName(chip, stageName);
        // The chip and whichever container is returned both carry this same preview name.
        AutomationProperties.SetAccessibilityView(chip, AccessibilityView.Content);

        if (theme == StampTheme.Invisible)
        {
            // No shadow and no desk slab for this theme: centring the chip is the whole composition,
            // and the plain container carries the same preview name the desk would.
            var plain = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            chip.HorizontalAlignment = HorizontalAlignment.Center;
            plain.Children.Add(chip);
            AutomationProperties.SetName(plain, stageName);
            return plain;
        }

        // Tilts within ±0.05 degrees leave the chip's existing RenderTransform as it was.
        if (Math.Abs(tilt) > 0.05)
        {
            // A pure display nudge around the chip's centre.
            chip.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            chip.RenderTransform = new RotateTransform { Angle = tilt };
        }

        // Effective shadow strength is alpha times Opacity: light 55 × 0.55 ≈ 30 of 255, dark 90 ×
        // 0.55 ≈ 50. The margin insets 6 left and 10 top but extends 2 right and 6 below, so the
        // shadow shows down and to the right.
        var shadow = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb((byte)(Brandkit.IsDark ? 90 : 55), 20, 14, 10)),
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(6, 10, -2, -6),
            Opacity = 0.55,
        };

        var layers = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        // Added before the chip so the shadow paints underneath it.
        layers.Children.Add(shadow);
        layers.Children.Add(chip);

        // A wide desk stretches and is at least 420 wide; otherwise it hugs the chip.
        var desk = new Border
        {
            Child = layers,
            HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            MinWidth = wide ? 420 : 0,
            Padding = wide ? new Thickness(28, 26, 28, 28) : new Thickness(16, 20, 16, 22),
            CornerRadius = new CornerRadius(wide ? 20 : 16),
            Background = DeskBrush(),
            BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(Brandkit.IsDark ? 50 : 40), 40, 28, 18)),
            BorderThickness = new Thickness(1),
        };

        if (white) desk.Background = new SolidColorBrush(Colors.White);
        AutomationProperties.SetName(desk, stageName);
        return desk;
    }

    /// <summary>
    /// Builds a fresh top-to-bottom gradient on each call, chosen by the current light or dark
    /// palette.
    /// </summary>
    private static LinearGradientBrush DeskBrush()
    {
        Color top = Brandkit.IsDark ? Color.FromArgb(255, 74, 68, 62) : Color.FromArgb(255, 216, 204, 184);
        Color bottom = Brandkit.IsDark ? Color.FromArgb(255, 46, 42, 38) : Color.FromArgb(255, 194, 179, 156);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0.5, 0),
            EndPoint = new Windows.Foundation.Point(0.5, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = top, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = 1 });
        return brush;
    }
}
