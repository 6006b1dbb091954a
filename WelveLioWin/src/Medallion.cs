using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace WelveLio.Win;

/// <summary>
/// The WelveLio seal as a picture: the same artwork the core embeds behind a Standard stamp
/// (mark-alpha.png, else welvelio-medallion-alpha.png, beside the app or in its Assets folder).
/// An empty square of the same size when the app ships neither file.
/// </summary>
internal static class Medallion
{
    /// <summary>A square seal <paramref name="size"/> wide; with <paramref name="rim"/> it stands in a
    /// gold ring, for the places it is shown on its own (About, the update sheets).</summary>
    public static FrameworkElement Build(double size, bool rim = false)
    {
        var file = new[] { "mark-alpha.png", "welvelio-medallion-alpha.png" }
            .SelectMany(name => new[] { Path.Combine(AppContext.BaseDirectory, name), Path.Combine(AppContext.BaseDirectory, "Assets", name) })
            .FirstOrDefault(File.Exists);
        FrameworkElement seal = file is null
            ? new Grid { Width = size, Height = size }
            : new Image { Source = new BitmapImage(new Uri(file)), Width = size, Height = size };
        if (!rim) return seal;
        return new Border
        {
            Child = seal,
            Padding = new Thickness(size / 16),
            CornerRadius = new CornerRadius(size),
            BorderThickness = new Thickness(Math.Max(1.5, size / 40)),
            BorderBrush = Brandkit.Brush(Brandkit.GoldRim),
        };
    }
}
