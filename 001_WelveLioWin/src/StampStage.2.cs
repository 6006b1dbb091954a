using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using WelveLio.Pdf;

namespace WelveLio.Win;

/// <summary>Live preview presentation for composed stamps (not the PDF itself).</summary>
static class StampStage
{
    /// <summary>
    /// Wraps a stamp chip for on-screen preview; every returned wrapper carries the same localized
    /// accessible name as the chip.
    /// </summary>
    public static FrameworkElement Wrap(FrameworkElement chip, StampTheme theme, double tilt = 0, bool wide = false)
    {
        string title = L10n.Get(StampThemes.TitleKey(theme));
        string name = string.Format(L10n.Get("a11y_stamp_preview"), title);
        AutomationProperties.SetName(chip, name);
        AutomationProperties.SetAccessibilityView(chip, AccessibilityView.Content);

        // The ornate seal skips tilt, shadow and desk panel; it is only centered in a stretching
        // grid.
        if (theme == StampTheme.OrnateSeal)
        {
            var ornateWrap = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            chip.HorizontalAlignment = HorizontalAlignment.Center;
            ornateWrap.Children.Add(chip);
            AutomationProperties.SetName(ornateWrap, name);
            return ornateWrap;
        }

        // Tilts within 0.05 degrees of zero are treated as none, so no transform is set on the
        // chip.
        if (Math.Abs(tilt) > 0.05)
        {
            // Rotate about the chip's center so the tilt doesn't shift it off its slot.
            chip.RenderTransformOrigin = new Point(0.5, 0.5);
            chip.RenderTransform = new RotateTransform { Angle = tilt };
        }
        // The shadow sits first in the grid so the chip draws over it; the margin pushes it down
        // and right, with negative edges letting it run past the chip.
        var shade = new Border
        {
            Background = new SolidColorBrush(
                Color.FromArgb(Brandkit.IsDark ? (byte)90 : (byte)55, 20, 14, 10)),
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(6, 10, -2, -6),
            Opacity = 0.55,
        };
        var core = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        core.Children.Add(shade);
        core.Children.Add(chip);

        // Wide mode stretches to at least 420 wide with larger padding and corners; otherwise the
        // panel hugs its content.
        var panel = new Border
        {
            Child = core,
            HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            MinWidth = wide ? 420 : 0,
            Padding = wide ? new Thickness(28, 26, 28, 28) : new Thickness(16, 20, 16, 22),
            CornerRadius = new CornerRadius(wide ? 20 : 16),
            Background = DeskBrush(),
            BorderBrush = new SolidColorBrush(
                Color.FromArgb(Brandkit.IsDark ? (byte)50 : (byte)40, 40, 28, 18)),
            BorderThickness = new Thickness(1),
        };
        AutomationProperties.SetName(panel, name);
        return panel;
    }

    /// <summary>
    /// Vertical gradient, lighter at the top, with a separate pair of colors for dark mode.
    /// </summary>
    static LinearGradientBrush DeskBrush()
    {
        var top = Brandkit.IsDark
            ? Color.FromArgb(255, 74, 68, 62)
            : Color.FromArgb(255, 216, 204, 184);
        var bottom = Brandkit.IsDark
            ? Color.FromArgb(255, 46, 42, 38)
            : Color.FromArgb(255, 194, 179, 156);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
        };
        brush.GradientStops.Add(new GradientStop { Color = top, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = 1 });
        return brush;
    }
}
