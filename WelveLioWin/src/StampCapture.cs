/*
 * Renders the stamp-style gallery and the home hero offscreen to PNG files, in light and dark
 * themes. FolderFrom reads the target folder from the command line. RunAsync swaps the window's
 * content for a Border host, sizes the window, then runs CaptureTheme once per theme. CaptureTheme
 * syncs Brandkit, builds each view into the host, waits briefly and hands it to Save, which
 * rasterizes the element with RenderTargetBitmap and encodes the pixels as PNG.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WelveLio.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace WelveLio.Win;

/// <summary>
/// Offline capture harness for the stamp style gallery and the Home hero. Enabled by
/// <c>--export-stamps=PATH</c>; captures both for light and dark and writes PNGs to PATH.
/// 
/// Capture path is <see cref="RenderTargetBitmap"/> after layout, so the pixels come from XAML rather than OS capture.
/// </summary>
internal static class StampCapture
{
    /// <summary>
    /// The first argument with the prefix and a non-empty value wins, so "--export-stamps=out"
    /// yields "out". A bare "--export-stamps=" is skipped, and the result is null when nothing
    /// matches.
    /// </summary>
    public static string? FolderFrom(string[] args)
    {
        foreach (var arg in args)
            if (arg.StartsWith("--export-stamps=", StringComparison.OrdinalIgnoreCase) && arg.Length > "--export-stamps=".Length)
                return arg["--export-stamps=".Length..];
        return null;
    }

    public static async Task RunAsync(Window window, string folder, string signer)
    {
        Directory.CreateDirectory(folder);
        var host = new Border { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        window.Content = host;
        // A fixed 1180×1680 window keeps every capture at the same size.
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 1680));
        // The themes are captured one after the other because both reuse the same host.
        await CaptureTheme(host, folder, signer, ElementTheme.Light, "light");
        await CaptureTheme(host, folder, signer, ElementTheme.Dark, "dark");
    }

    private static async Task CaptureTheme(Border host, string folder, string signer, ElementTheme theme, string tag)
    {
        // The Brandkit theme and the host's requested theme are set before the content is built.
        Brandkit.Sync(theme);
        host.RequestedTheme = theme;
        host.Background = Brandkit.Brush(Brandkit.Window);
        host.Child = Gallery(signer, theme);
        host.UpdateLayout();
        // The delays give the new tree time to render before RenderTargetBitmap reads it.
        await Task.Delay(400);
        await Save(host, Path.Combine(folder, "stamps-" + tag + ".png"));
        host.Child = HomeHero(signer, theme);
        host.UpdateLayout();
        await Task.Delay(250);
        await Save(host, Path.Combine(folder, "home-" + tag + ".png"));
    }

    private static UIElement Gallery(string signer, ElementTheme theme)
    {
        // Every style gets the same sample metadata, so the cards differ only by theme.
        var meta = new StampMeta("Review", "Bucharest");
        var themes = StampThemes.All;
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Two columns need ceil(count/2) rows: 5 themes give (5+1)/2 = 3 rows, and theme 4 lands
        // in column 0, row 2.
        for (var i = 0; i < (themes.Count + 1) / 2; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < themes.Count; i++)
        {
            var stamp = themes[i];
            var chip = StampChip.Build(signer, meta, stamp, 80);
            var card = new StackPanel { Spacing = 6 };
            card.Children.Add(new TextBlock { Text = L10n.Get(StampThemes.TitleKey(stamp)), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brandkit.Brush(Brandkit.Ink) });
            card.Children.Add(StampStage.Wrap(chip, stamp));
            Grid.SetColumn(card, i % 2);
            Grid.SetRow(card, i / 2);
            grid.Children.Add(card);
        }
        var page = new StackPanel { Spacing = 16, Padding = new Thickness(24, 20, 24, 28) };
        page.Children.Add(new TextBlock { Text = theme == ElementTheme.Dark ? "Stamp styles · dark" : "Stamp styles · light", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brandkit.Brush(Brandkit.Ink) });
        page.Children.Add(grid);
        return page;
    }

    private static UIElement HomeHero(string signer, ElementTheme theme)
    {
        var box = new StackPanel { Spacing = 22, Padding = new Thickness(48, 56, 48, 56), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        box.Children.Add(StampStage.Wrap(StampChip.Build(signer, StampMeta.Empty, StampTheme.Standard, 86), StampTheme.Standard, -2.5, true));
        box.Children.Add(new TextBlock { Text = L10n.Get("home_tagline"), HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brandkit.Brush(Brandkit.Ink), Opacity = 0.78, FontSize = 16, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        return box;
    }

    /// <summary>
    /// Exposes Save to other classes in the assembly.
    /// </summary>
    internal static Task SavePublic(UIElement element, string path) => Save(element, path);

    private static async Task Save(UIElement element, string path)
    {
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(element);
        var pixels = await bitmap.GetPixelsAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // RenderTargetBitmap pixels come as BGRA8 with premultiplied alpha, so the encoder is told
        // that format at 96 DPI.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
        // The stream sits at its end after encoding; without rewinding it, the copy would write an
        // empty file.
        stream.Seek(0);
        using var output = File.Create(path);
        stream.AsStreamForRead().CopyTo(output);
    }
}
