/*
 * Shows the result of a signing as a XAML tree held in a ScrollViewer. The same header, preview,
 * details and actions elements are rearranged into two columns or one stack depending on the
 * available width. The constructor builds the text parts at once and starts LoadPageAsync without
 * awaiting it. That task finds the stamp off the UI thread, loads the page image and an optional
 * sharper crop for the loupe, builds the preview and then calls Press. Press plays one storyboard
 * over whatever BuildPreview stored in _pressParts, and fades in the chain table that Details
 * created at zero opacity. Key changes whenever the signed path, theme, culture or number of
 * checks changes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.IO;
using System.Threading.Tasks;
using WelveLio.Crypto;
using WelveLio.Pdf;
using Windows.Foundation;
using WinRT;

namespace WelveLio.Win;

/// <summary>
/// The page shown after signing: a preview of the signed PDF with its stamp ringed and
/// magnified, the signatures the document now carries, and actions to reveal the file or
/// start over.
/// </summary>
internal sealed class SuccessPage
{
    /// <summary>
    /// Arrange uses the side-by-side layout when the width is at or above this value, and a single
    /// column below it.
    /// </summary>
    private const double WideFrom = 660;
    /// <summary>
    /// LoadPageAsync first fits the page to this height, then shrinks it to PageMaxWidth if it
    /// comes out too wide.
    /// </summary>
    private const double PageMaxHeight = 340;
    private const double PageMaxWidth = 260;
    /// <summary>
    /// Outer size of the loupe. Its content area is 4 smaller in each direction (246×88), and
    /// LoadPageAsync passes 250/92 ≈ 2.72 to LoupeAsync as the crop's aspect.
    /// </summary>
    private const double LoupeWidth = 250;
    private const double LoupeHeight = 92;

    private readonly AppModel _model;
    private readonly ScrollViewer _scroll;
    private readonly Grid _layout;
    private readonly StackPanel _column;
    private readonly StackPanel _right;
    private readonly StackPanel _preview;
    /// <summary>
    /// These three are built once and then only re-parented each time the layout switches.
    /// </summary>
    private readonly FrameworkElement _header;
    private readonly FrameworkElement _details;
    private readonly FrameworkElement _actions;

    /// <summary>
    /// Null until the first Arrange, so that call can never match it and return early.
    /// </summary>
    private bool? _wide;
    /// <summary>
    /// Filled by BuildPreview. It stays null when there is no file or no image, and then Press
    /// animates only the details.
    /// </summary>
    private (FrameworkElement Page, FrameworkElement? Ring, FrameworkElement? Seal, FrameworkElement? Loupe)? _pressParts;

    public SuccessPage(AppModel model)
    {
        _model = model;
        // Computed once at construction, so later changes to the model do not alter Key.
        Key = KeyFor(model);

        _layout = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(24, 28, 24, 28) };
        _preview = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _right = new StackPanel { Spacing = 20, VerticalAlignment = VerticalAlignment.Center };
        _column = new StackPanel { Spacing = 22, HorizontalAlignment = HorizontalAlignment.Center };

        _header = Header();
        _details = Details();
        _actions = Actions();

        _scroll = new ScrollViewer { Content = _layout, HorizontalScrollMode = ScrollMode.Disabled };
        // Fires on every resize, but Arrange does work only when the width crosses WideFrom.
        _scroll.SizeChanged += (_, e) => Arrange(e.NewSize.Width);
        // Starts in the wide layout (880 ≥ 660) until the first SizeChanged reports the real
        // width.
        Arrange(880);

        // Not awaited. The constructor returns before the preview exists, and Press runs later
        // when the load finishes.
        _ = LoadPageAsync();
    }

    public string Key { get; }

    public UIElement Root => _scroll;

    /// <summary>
    /// Joins four values with '|', for example "a.pdf|False|it-IT|2". A new theme, language or
    /// check count yields a different key even for the same file.
    /// </summary>
    public static string KeyFor(AppModel model) =>
        $"{model.SignedPath}|{Brandkit.IsDark}|{L10n.Culture.Name}|{model.SignedChecks.Count}";

    // The composition changes shape at the breakpoint: above it the document and its details
    // sit side by side; below it they stack in one column.

    private void Arrange(double width)
    {
        // Only a crossing of the breakpoint rebuilds anything. Going from 700 to 800 leaves wide
        // true, so the method returns.
        bool wide = width >= WideFrom;
        if (_wide == wide)
        {
            return;
        }

        _wide = wide;
        // A XAML element can have only one parent, so each one is removed from its current panel
        // before being added to another. Adding an attached element elsewhere throws.
        Detach(_header);
        Detach(_preview);
        Detach(_details);
        Detach(_actions);
        Detach(_right);
        Detach(_column);

        // Removes _right or _column from the grid, whichever was in use. The columns are rebuilt
        // below only for the wide case.
        _layout.Children.Clear();
        _layout.ColumnDefinitions.Clear();

        if (wide)
        {
            // Two auto-sized columns, with the preview in column 0 and the header, details and
            // actions stacked in column 1.
            _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _layout.ColumnSpacing = 32;

            _right.Children.Add(_header);
            _right.Children.Add(_details);
            _right.Children.Add(_actions);
            _right.MaxWidth = 400;

            // Clears any margin the preview may have had.
            _preview.Margin = new Thickness();
            Grid.SetColumn(_preview, 0);
            Grid.SetColumn(_right, 1);
            _layout.Children.Add(_preview);
            _layout.Children.Add(_right);

            // Actions always returns a StackPanel, so this match succeeds. The buttons align left
            // beside the page and centre in the column.
            if (_actions is StackPanel leftActions)
            {
                leftActions.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }
        else
        {
            // The narrow layout adds no column definitions, because everything sits in the one
            // stack.
            _layout.ColumnSpacing = 0;

            // Narrow order from top to bottom: header, preview, details, actions.
            _column.Children.Add(_header);
            _column.Children.Add(_preview);
            _column.Children.Add(_details);
            _column.Children.Add(_actions);
            _column.MaxWidth = 440;
            _layout.Children.Add(_column);

            if (_actions is StackPanel centredActions)
            {
                centredActions.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }
    }

    /// <summary>
    /// Does nothing when the element has no parent yet, as on the first Arrange, or when its parent
    /// is not a Panel.
    /// </summary>
    private static void Detach(FrameworkElement element)
    {
        if (element.Parent is Panel panel)
        {
            panel.Children.Remove(element);
        }
    }

    private FrameworkElement Header()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };

        // A 60 px seal with a 26 pt glyph and a 2.5 rim. Pop starts it at 40% scale and grows it
        // to full size over 450 ms, overshooting slightly through BackEase once it is loaded.
        var seal = Seal(60, 26, 2.5);
        Pop(seal, 0.4, 1, 450, new BackEase { Amplitude = 0.45, EasingMode = EasingMode.EaseOut }, 0);
        panel.Children.Add(seal);

        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // The title wording depends only on _model.Verified.
        titles.Children.Add(new TextBlock
        {
            Text = _model.Verified ? L10n.Get("done_verified") : L10n.Get("done_title"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // Shows just the file name of the signed path, trimmed to two lines, and is omitted when
        // there is no path.
        if (_model.SignedPath is { } path)
        {
            titles.Children.Add(new TextBlock
            {
                Text = System.IO.Path.GetFileName(path),
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        panel.Children.Add(titles);
        return panel;
    }

    /// <summary>What the signature is worth: the chain, a note that it verified, or a warning that it could not be verified.</summary>
    private FrameworkElement Details()
    {
        // The chain table starts invisible. Press fades it in and lifts it under the same
        // SignedChecks.Count > 0 condition, which is what reveals it.
        if (_model.SignedChecks.Count > 0)
        {
            var table = Chain(_model.SignedChecks);
            table.Opacity = 0;
            return table;
        }

        // The two fallback notes are not animated, so they are visible from the start.
        if (_model.Verified)
        {
            return new TextBlock
            {
                Text = L10n.Get("done_cms"),
                Foreground = Brandkit.Brush(Brandkit.Success),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        }

        return new TextBlock
        {
            Text = L10n.Get("done_unverified"),
            Foreground = Brandkit.Brush(Brandkit.Warning),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    private FrameworkElement Actions()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left };

        // Both buttons only hand off to the model; the page keeps no state of its own for them.
        var reveal = Fields.Quiet(L10n.Get("action_reveal"));
        reveal.MinWidth = 160;
        reveal.Click += (_, _) => _model.RevealSigned();

        var again = Fields.Primary(L10n.Get("action_again"));
        again.MinWidth = 160;
        again.HorizontalAlignment = HorizontalAlignment.Left;
        again.Click += (_, _) => _model.StartOver();

        row.Children.Add(reveal);
        row.Children.Add(again);
        return row;
    }

    private async Task LoadPageAsync()
    {
        // With no signed file there is nothing to preview, but Press still runs so the details can
        // appear.
        if (_model.SignedPath is not { } path)
        {
            Press();
            return;
        }

        // The flag is read on the UI thread into a local, so the background lambda does not touch
        // the model.
        bool visible = _model.SignedVisibly;
        // Locate runs on the thread pool over the whole file. Any exception, such as a failed
        // read, falls back to page 0 with no stamp, giving a plain preview with no ring or loupe.
        var (pageIndex, stamp) = await Task.Run(() =>
        {
            try
            {
                return SignedStamp.Locate(File.ReadAllBytes(path), visible);
            }
            catch
            {
                return (0, (UnitRect?)null);
            }
        });

        // Without an image there is no preview to build, so Press runs with _pressParts still
        // null.
        var image = await PdfPreview.PageAsync(path, pageIndex);
        if (image is null)
        {
            Press();
            return;
        }

        if (image.PixelWidth == 0)
        {
            // The decode is lazy: without pixels the page is a blank rectangle.
            var opened = new TaskCompletionSource();
            // The handlers are attached before the check is repeated, so a decode that finished in
            // between is not waited on needlessly. A failure also ends the wait.
            image.ImageOpened += (_, _) => opened.TrySetResult();
            image.ImageFailed += (_, _) => opened.TrySetResult();
            if (image.PixelWidth == 0)
            {
                // Waits at most 1500 ms. If the pixel size is still unknown after that, the
                // default ratio below is used.
                await Task.WhenAny(opened.Task, Task.Delay(1500));
            }
        }

        // Height divided by width, or 1.414 when the bitmap gave no size.
        double ratio = image.PixelWidth > 0 && image.PixelHeight > 0
            ? (double)image.PixelHeight / image.PixelWidth
            : 1.414;

        // With ratio 1.414, the width is 340 / 1.414 ≈ 240, which fits, giving 240×340. With ratio
        // 0.707 the width would be 481 > 260, so it becomes 260×184.
        double height = PageMaxHeight;
        double width = height / ratio;
        if (width > PageMaxWidth)
        {
            width = PageMaxWidth;
            height = width * ratio;
        }

        // The loupe shows the stamp again and, this time, crisply: the same page rendered at
        // the loupe's own area, cropped on the stamp.
        var sharp = stamp is { } z
            ? await PdfPreview.LoupeAsync(path, pageIndex, z, LoupeWidth / LoupeHeight)
            : null;
        // sharp is null when there is no stamp or LoupeAsync returned none. Loupe then crops the
        // preview bitmap instead.
        BuildPreview(image, stamp, width, height, ratio, sharp);

        // Leaves the tilted page on screen for 350 ms before Press flattens it.
        await Task.Delay(350);
        Press();
    }

    private void BuildPreview(BitmapImage image, UnitRect? stamp, double width, double height, double ratio, BitmapImage? sharp = null)
    {
        // The grid is exactly the computed size, so the stamp's unit coordinates scale straight to
        // pixels below.
        var page = new Grid { Width = width, Height = height };
        // Two translucent sheets with negative margins reach past the page edges. They are added
        // before the page, so they draw beneath it, and are darker in dark theme (alpha 70 and 110
        // against 28 and 45).
        page.Children.Add(new Border
        {
            Margin = new Thickness(-2, 6, -6, -14),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(Brandkit.IsDark ? (byte)70 : (byte)28, 0, 0, 0)),
        }); // the far sheet
        page.Children.Add(new Border
        {
            Margin = new Thickness(1, 4, -3, -7),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(Brandkit.IsDark ? (byte)110 : (byte)45, 0, 0, 0)),
        }); // the near sheet
        // The width and height were derived from the bitmap's own ratio, so Fill stretches it
        // without visible distortion.
        page.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Colors.White),
            Child = new Microsoft.UI.Xaml.Controls.Image { Source = image, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill },
        });

        FrameworkElement? ring = null;
        FrameworkElement? seal = null;
        if (stamp is { } z)
        {
            // Hit testing is off, so the ring and seal do not take pointer input meant for the
            // page.
            var overlay = new Canvas { IsHitTestVisible = false };

            // Converts unit coordinates to pixels. With z.X 0.6, z.Width 0.3 and a 240 px page, rx
            // is 144 and rw is 72, so the ring is 82 wide and placed at 139, 5 px outside the
            // stamp on each side.
            double rx = z.X * width, ry = z.Y * height, rw = z.Width * width, rh = z.Height * height;
            ring = new Rectangle
            {
                Width = rw + 10,
                Height = rh + 10,
                RadiusX = 4,
                RadiusY = 4,
                Stroke = Brandkit.Brush(Brandkit.Gold),
                StrokeThickness = 2,
                Opacity = 0,
            };
            Canvas.SetLeft(ring, rx - 5);
            Canvas.SetTop(ring, ry - 5);
            overlay.Children.Add(ring);

            // The 34 px seal is offset by half its size, which puts its centre on the stamp's
            // top-right corner (rx + rw, ry).
            seal = Seal(34, 14, 2);
            seal.Opacity = 0;
            Canvas.SetLeft(seal, rx + rw - 17);
            Canvas.SetTop(seal, ry - 17);
            overlay.Children.Add(seal);

            page.Children.Add(overlay);
        }

        // Press casts this transform to CompositeTransform and animates from exactly these values
        // (-7°, 0.92), so both sides must change together.
        page.RenderTransformOrigin = new Point(0.5, 0.5);
        page.RenderTransform = new CompositeTransform { Rotation = -7, ScaleX = 0.92, ScaleY = 0.92 };
        // Replaces any earlier page, so only one preview is ever shown.
        _preview.Children.Clear();
        _preview.Children.Add(page);

        FrameworkElement? loupe = null;
        if (stamp is { } s)
        {
            loupe = Loupe(image, s, ratio, sharp);
            // The negative top margin pulls the loupe up to overlap the bottom of the tilted page.
            loupe.Margin = new Thickness(0, -22, 0, 0);
            loupe.Opacity = 0;
            _preview.Children.Add(loupe);
        }

        // Press reads these parts. A null ring, seal or loupe means there was no stamp.
        _pressParts = (page, ring, seal, loupe);
    }

    /// <summary>
    /// Turns the page flat and full size, rings and seals the stamp, lifts the magnifier in,
    /// and brings the signature chain into view.
    /// </summary>
    private void Press()
    {
        // Every animation sets its From value explicitly, so the storyboard does not depend on the
        // elements' current state.
        var board = new Storyboard();

        if (_pressParts is { } parts)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Relies on BuildPreview having set a CompositeTransform on the page.
            var transform = (CompositeTransform)parts.Page.RenderTransform;

            // The page ends at -2.5°, not 0, so a slight tilt remains.
            Add(board, transform, "Rotation", -7, -2.5, 420, ease);
            Add(board, transform, "ScaleX", 0.92, 1, 420, ease);
            Add(board, transform, "ScaleY", 0.92, 1, 420, ease);
            if (parts.Ring is { } ring)
            {
                // The ring fades in starting 120 ms after the page begins moving.
                Add(board, ring, "Opacity", 0, 1, 300, ease, 120);
            }

            if (parts.Seal is { } seal)
            {
                seal.RenderTransformOrigin = new Point(0.5, 0.5);
                // The seal gets its transform only here. It shrinks from 2.4× to its size as it
                // appears, and its 220 ms fade finishes before the 380 ms scale does.
                var mark = new CompositeTransform { ScaleX = 2.4, ScaleY = 2.4 };
                seal.RenderTransform = mark;
                var back = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut };
                Add(board, mark, "ScaleX", 2.4, 1, 380, back, 120);
                Add(board, mark, "ScaleY", 2.4, 1, 380, back, 120);
                Add(board, seal, "Opacity", 0, 1, 220, ease, 120);
            }

            if (parts.Loupe is { } loupe)
            {
                // The loupe rises 24 px and grows from 85% while fading in after 200 ms. Its 1.5°
                // rotation is never animated, so it stays tilted.
                var motion = new CompositeTransform { Rotation = 1.5, TranslateY = 24, ScaleX = 0.85, ScaleY = 0.85 };
                loupe.RenderTransformOrigin = new Point(0.5, 0.5);
                loupe.RenderTransform = motion;
                Add(board, motion, "TranslateY", 24, 0, 420, ease, 200);
                Add(board, motion, "ScaleX", 0.85, 1, 420, ease, 200);
                Add(board, motion, "ScaleY", 0.85, 1, 420, ease, 200);
                Add(board, loupe, "Opacity", 0, 1, 300, ease, 200);
            }
        }

        // Matches the condition in Details, so only the chain table, which started at zero
        // opacity, is faded and lifted here.
        if (_model.SignedChecks.Count > 0)
        {
            var lift = new CompositeTransform { TranslateY = 16 };
            _details.RenderTransform = lift;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Add(board, lift, "TranslateY", 16, 0, 380, ease, 160);
            Add(board, _details, "Opacity", 0, 1, 380, ease, 160);
        }

        board.Begin();
    }

    /// <summary>
    /// Durations and delays are in milliseconds. The property name is resolved by string against
    /// the target, so it must name a double property that the target has.
    /// </summary>
    private static void Add(Storyboard board, DependencyObject target, string property, double from, double to, int ms, EasingFunctionBase ease, int delay = 0)
    {
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            BeginTime = TimeSpan.FromMilliseconds(delay),
            EasingFunction = ease,
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        board.Children.Add(animation);
    }

    private static void Pop(FrameworkElement element, double from, double to, int ms, EasingFunctionBase ease, int delay)
    {
        // The starting scale is applied at once, so the element first renders small. The
        // storyboard starts only when Loaded is raised, and again on each later Loaded.
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        var transform = new CompositeTransform { ScaleX = from, ScaleY = from };
        element.RenderTransform = transform;
        element.Loaded += (_, _) =>
        {
            var board = new Storyboard();
            Add(board, transform, "ScaleX", from, to, ms, ease, delay);
            Add(board, transform, "ScaleY", from, to, ms, ease, delay);
            board.Begin();
        };
    }

    /// <summary>
    /// The magnifier over the stamp: the signed rectangle on white inside a gold rim,
    /// over a soft shadow.
    /// </summary>
    private static FrameworkElement Loupe(BitmapImage image, UnitRect stamp, double ratio, BitmapImage? sharp = null)
    {
        // The content area inside the 2 px rim, 246×88.
        const double width = LoupeWidth - 4, height = LoupeHeight - 4;

        FrameworkElement content;
        if (sharp is not null)
        {
            content = new Microsoft.UI.Xaml.Controls.Image { Source = sharp, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, Width = width, Height = height };
        }
        else
        {
            // Scale so that the stamp fills the lens, then put the stamp's centre in the middle of it.
            double scale = 0.9 * Math.Min(
                width / Math.Max(stamp.Width, 0.01),
                height / Math.Max(stamp.Height * ratio, 0.01));
            double scaledHeight = scale * ratio;

            var zoom = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = image,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                Width = scale,
                Height = scaledHeight,
            };
            // Moves the enlarged page so the stamp's midpoint lands at the lens centre (123, 44).
            Canvas.SetLeft(zoom, width / 2 - stamp.MidX * scale);
            Canvas.SetTop(zoom, height / 2 - stamp.MidY * scaledHeight);
            content = zoom;
        }

        // The clip hides every part of the enlarged page that falls outside the lens.
        var clip = new Canvas { Width = width, Height = height, Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) } };
        clip.Children.Add(content);

        var lens = new Border
        {
            Width = LoupeWidth,
            Height = LoupeHeight,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brandkit.Brush(Brandkit.Gold),
            BorderThickness = new Thickness(2),
            Child = clip,
        };

        // A soft shadow border is drawn beneath the gold-rimmed lens, darker in dark theme.
        var moulded = new Grid { Width = LoupeWidth, Height = LoupeHeight, HorizontalAlignment = HorizontalAlignment.Center };
        moulded.Children.Add(new Border
        {
            Margin = new Thickness(-1, 5, -3, -9),
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(Brandkit.IsDark ? (byte)110 : (byte)40, 0, 0, 0)),
        });
        moulded.Children.Add(lens);
        return moulded;
    }

    /// <summary>The seal: crimson disc, gold rim, white check.</summary>
    private static FrameworkElement Seal(double size, double glyph, double rim)
    {
        // size sets the disc, glyph the font size of the icon, and rim the stroke of the gold
        // edge.
        var grid = new Grid { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Ellipse
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0.2, 0),
                EndPoint = new Point(0.8, 1),
                GradientStops =
                {
                    new GradientStop { Color = Brandkit.CrimsonLift, Offset = 0 },
                    new GradientStop { Color = Brandkit.Crimson, Offset = 0.55 },
                    new GradientStop { Color = Brandkit.CrimsonDeep, Offset = 1 },
                },
            },
            Stroke = Brandkit.Brush(Brandkit.GoldLift),
            StrokeThickness = rim,
        });
        grid.Children.Add(new FontIcon
        {
            Glyph = "\uE73E",
            FontSize = glyph,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    /// <summary>
    /// The document's signatures in order: signer, kind, moment. A chain longer than four
    /// keeps the first and the last two and folds the middle into one line.
    /// </summary>
    private static FrameworkElement Chain(System.Collections.Generic.IReadOnlyList<VerifiedSignature> checks)
    {
        var table = new StackPanel();

        // Each row holds a signature, a count of folded entries and whether it is the last one.
        // Only the last signature in the list is flagged new.
        System.Collections.Generic.List<(VerifiedSignature? S, int Hidden, bool New)> rows = [];
        for (int i = 0; i < checks.Count; i++)
        {
            rows.Add((checks[i], 0, i == checks.Count - 1));
        }

        // Keep the first signature and the last two; fold the rest into one line.
        if (rows.Count > 4)
        {
            rows = [
                rows[0],
                (null, rows.Count - 3, false),
                rows[rows.Count - 2],
                rows[rows.Count - 1],
            ];
        }

        foreach (var (signature, hidden, isNew) in rows)
        {
            // A null signature marks the folded line, which carries its count of hidden entries.
            table.Children.Add(signature is null
                ? MoreRow(hidden)
                : SignatureRow(signature, isNew));
        }

        return new Border
        {
            Padding = new Thickness(16),
            MaxWidth = 420,
            MinWidth = 280,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(20),
            Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = new SolidColorBrush(Brandkit.Wash(Brandkit.IsDark ? Brandkit.GoldLift : Brandkit.Gold, 0x60)),
            BorderThickness = new Thickness(1),
            Child = table,
        };
    }

    private static Windows.UI.Color Connector =>
        Brandkit.Wash(Brandkit.IsDark ? Brandkit.GoldLift : Brandkit.Gold, 0x80);

    /// <summary>
    /// A 24 px gutter holds the node and the connecting thread, and the star column holds the text.
    /// The star second row lets the thread stretch down to the row's full height.
    /// </summary>
    private static Grid RowGrid()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private static FrameworkElement MoreRow(int hidden)
    {
        var grid = RowGrid();
        // The folded line has a fixed 14 px thread under its icon, rather than a stretching one.
        var icon = Glyphs.Icon("\uE712", 12, Brandkit.Brush(Brandkit.IsDark ? Brandkit.GoldLift : Brandkit.Gold));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var gutter = new Grid { Width = 24, Height = 24 };
        gutter.Children.Add(icon);
        grid.Children.Add(gutter);
        var thread = new Rectangle
        {
            Width = 2,
            Height = 14,
            Fill = new SolidColorBrush(Connector),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetRow(thread, 1);
        grid.Children.Add(thread);
        var label = new TextBlock
        {
            Text = L10n.Format("done_chain_more", hidden),
            FontSize = 12,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    private static FrameworkElement SignatureRow(VerifiedSignature signature, bool isNew)
    {
        var grid = RowGrid();
        // A signature counts as good only when both its digest is intact and its signature is
        // valid.
        bool ok = signature.DigestIntact && signature.SignatureValid;
        grid.Children.Add(Node(isNew, ok));

        // The last row has no thread below it. Only the other rows get 14 px of bottom padding for
        // their thread to span.
        if (!isNew)
        {
            var thread = new Rectangle
            {
                Width = 2,
                MinHeight = 26,
                Fill = new SolidColorBrush(Connector),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            Grid.SetRow(thread, 1);
            grid.Children.Add(thread);
        }

        var text = new StackPanel { Spacing = 3, Padding = new Thickness(0, 2, 0, isNew ? 0 : 14) };
        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        name.Children.Add(new TextBlock
        {
            Text = CeiHolder.DisplayName(signature.SignerName),
            FontSize = 14,
            FontWeight = isNew ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            MaxWidth = 280,
        });
        if (isNew)
        {
            var mark = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Brandkit.Wash(Brandkit.IsDark ? Brandkit.HeartInk : Brandkit.Crimson, 0x29)),
                Child = new TextBlock
                {
                    Text = L10n.Get("done_chain_you"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brandkit.Brush(Brandkit.IsDark ? Brandkit.HeartInk : Brandkit.Crimson),
                },
            };
            name.Children.Add(mark);
        }
        text.Children.Add(name);
        text.Children.Add(new TextBlock { Text = Kind(signature), FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
        // The time is added only when SignedAtLocal is present. It is formatted in L10n.Culture as
        // day, abbreviated month name, four-digit year and 24-hour time.
        if (signature.SignedAtLocal is { } when)
        {
            text.Children.Add(new TextBlock { Text = when.ToString("d MMM yyyy, HH:mm", L10n.Culture), FontSize = 12, Opacity = 0.7 });
        }

        Grid.SetColumn(text, 1);
        // The text spans both rows, so its height sets the row height that the stretched thread
        // fills.
        Grid.SetRowSpan(text, 2);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>Crimson with a gold rim for the signature just made; the verdict colours for those already on the page.</summary>
    private static FrameworkElement Node(bool isNew, bool ok)
    {
        var grid = new Grid { Width = 24, Height = 24 };
        // For the new signature, ok still picks the glyph, but the fill is always crimson with a
        // white icon. Earlier signatures get a faint wash and an icon in the success or warning
        // colour.
        var seal = ok ? Brandkit.Success : Brandkit.Warning;

        grid.Children.Add(new Ellipse
        {
            Fill = isNew ? Brandkit.Brush(Brandkit.Crimson) : new SolidColorBrush(Brandkit.Wash(seal, 0x2E)),
            Stroke = isNew ? Brandkit.Brush(Brandkit.GoldLift) : null!,
            StrokeThickness = isNew ? 1.5 : 0,
        });
        grid.Children.Add(new FontIcon
        {
            Glyph = ok ? "\uE73E" : "\uE814",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Foreground = isNew ? new SolidColorBrush(Colors.White) : Brandkit.Brush(seal),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    /// <summary>Who stands behind the signature, in plain words: the ID card, a trusted authority, or just the issuer's name.</summary>
    private static string Kind(VerifiedSignature signature)
    {
        // Checked in order: IsCei wins first; next, a valid chain with an anchor other than None
        // gives the qualified wording naming the issuer. Anything else shows the bare issuer name.
        if (signature.Trust.IsCei)
        {
            return L10n.Get("done_kind_cei");
        }

        if (signature.Trust.ChainValid && signature.Trust.Anchor is { } anchor and not TrustAnchor.None)
        {
            return L10n.Format("done_kind_qualified", signature.Issuer);
        }

        return signature.Issuer;
    }
}
