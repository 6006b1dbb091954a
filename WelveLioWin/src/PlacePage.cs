/*
 * Shows one rendered PDF page with a signature stamp laid over it, and lets the user move the
 * stamp by dragging, resize it from four corner handles or a width slider, and flip between pages.
 * The stamp is kept in the model's PendingStamp in PDF points with a bottom-left origin, and each
 * pointer position is converted from overlay pixels into points and then clamped to the page box.
 * A model Changed event reloads the page when the file or page number differs from what was
 * loaded, and otherwise only lays the chip out again. A drag updates the model as it moves and
 * commits through SetPlacement on release.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WelveLio.Pdf;
using Windows.Foundation;

namespace WelveLio.Win;

/// <summary>The signature placement window: a light page rendering with the stamp dragged, resized and
/// flipped by hand. Pixels out, PDF points back — the coordinate flip lives here.</summary>
internal sealed class PlacePage : IDisposable
{
    private readonly AppModel _model;
    private readonly Grid _root = new();
    private readonly Image _pageImage = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MaxWidth = 720, MaxHeight = 520 };
    private readonly Canvas _overlay = new();
    private readonly Border _stampHost = new();
    private readonly TextBlock _pageLabel = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.65 };
    private readonly Button _sign = Fields.Primary(L10n.Get("action_sign"));
    private readonly ProgressRing _busy = new() { Width = 28, Height = 28, IsActive = false, Visibility = Visibility.Collapsed };

    /// <summary>
    /// Page box in PDF points as X, Y, Width, Height; it falls back to 612 by 792 when the box
    /// can't be read, and every pixel/point conversion divides by its Width.
    /// </summary>
    private (int X, int Y, int Width, int Height) _box = (0, 0, 612, 792);    // the page in points
    private string? _loadedPath;
    /// <summary>
    /// -1 matches no page, so until LoadPage records a page, OnChanged sees a mismatch and loads.
    /// </summary>
    private int _loadedPage = -1;
    /// <summary>
    /// Counts LoadPage calls; each call keeps its own number, and only the latest one assigns the
    /// rendered image.
    /// </summary>
    private int _loads;
    private bool _dragging;
    /// <summary>
    /// Which part the current drag acts on: a corner handle resizes, and Move recentres the stamp
    /// on the pointer.
    /// </summary>
    private DragKind _drag = DragKind.Move;
    private readonly Border[] _handles;
    private Slider? _size;
    /// <summary>
    /// Pixel height the current chip was built for; starting at 0 forces a build on the first
    /// layout that has a stamp.
    /// </summary>
    private double _chipHeight;

    public UIElement Root => _root;

    public PlacePage(AppModel model)
    {
        _model = model;
        // The handles must exist before Build, since PageStage adds them to the overlay.
        _handles = Enumerable.Range(0, 4).Select(_ => Handle()).ToArray();
        Build();
        // Dispose removes this handler; LoadPage then runs without being awaited, and control
        // returns here at its first await.
        model.Changed += OnChanged;
        _ = LoadPage();
    }

    public void Dispose() => _model.Changed -= OnChanged;

    private void OnChanged()
    {
        // The updates are queued on the root's dispatcher, so the controls are touched only on
        // their UI thread, whichever thread raised Changed.
        _root.DispatcherQueue.TryEnqueue(() =>
        {
            _sign.IsEnabled = _model.PendingStamp != null && !_model.IsSigning;
            _busy.IsActive = _model.IsSigning;
            _busy.Visibility = _model.IsSigning ? Visibility.Visible : Visibility.Collapsed;
            // A different file or page means the rendering is stale, so it is reloaded; LoadPage
            // ends in LayoutStamp itself.
            if (_model.SourcePath != _loadedPath || _model.PendingPage != _loadedPage) { _ = LoadPage(); return; }
            LayoutStamp();
        });
    }

    /// <summary>Layer the overlay on top of the page image rather than beside it, so the stamp
    /// is positioned over the rendered page.</summary>
    private UIElement PageStage()
    {
        var holder = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The stamp's pixel position depends on the image's actual size, so any resize of the
        // image places it again.
        _pageImage.SizeChanged += (_, _) => LayoutStamp();
        holder.Children.Add(_pageImage);
        holder.Children.Add(_overlay);
        // A transparent brush, unlike no background, lets the empty overlay area receive pointer
        // events.
        _overlay.Background = Brandkit.Brush(Microsoft.UI.Colors.Transparent);
        _overlay.PointerPressed += OverlayPressed;
        _overlay.PointerMoved += OverlayMoved;
        _overlay.PointerReleased += OverlayReleased;
        _overlay.PointerCaptureLost += (_, _) => _dragging = false;
        _stampHost.Child = StampChip.Build(_model.PreviewSignerName, _model.Settings.Meta, _model.Settings.Theme, 54);
        // The chip and the handles ignore hit testing, so every press lands on the overlay;
        // HitHandle finds the handles by geometry instead.
        _stampHost.IsHitTestVisible = false;
        _overlay.Children.Add(_stampHost);
        foreach (var handle in _handles) _overlay.Children.Add(handle);
        return holder;
    }

    private async Task LoadPage()
    {
        var path = _model.SourcePath;
        if (path == null || path.Length == 0 || !File.Exists(path)) return;
        var page = _model.PendingPage;
        // Recorded before any await, so a Changed arriving mid-load matches them and does not
        // start a second load.
        _loadedPath = path;
        _loadedPage = page;
        var load = ++_loads;
        try
        {
            var bytes = File.ReadAllBytes(path);
            var reader = new PdfReader(bytes);
            var pages = reader.PageRefs();
            // An out-of-range page falls to the last page, or to 0 for an empty document; for
            // example, page 7 of a 3-page file becomes 2.
            if (page < 0 || page >= pages.Count) page = Math.Max(0, pages.Count - 1);
            _box = PdfReader.PageBox(bytes, page) ?? (0, 0, 612, 792);
            _pageLabel.Text = string.Format(L10n.Get("place_page"), page + 1, pages.Count);
        }
        catch
        {
            _box = (0, 0, 612, 792);
            _pageLabel.Text = "";
        }
        var image = await PdfPreview.PageAsync(path, page, 880u);
        // A later load (a second quick flip) owns the box and label now; its page is the one shown.
        if (load != _loads) return;
        _pageImage.Source = image;
        LayoutStamp();
    }

    private void Flip(int delta)
    {
        var path = _model.SourcePath;
        if (path == null) return;
        // As in LoadPage: a file removed meanwhile has no page to flip to.
        if (!File.Exists(path)) return;
        var count = PdfPreview.PageCount(path);
        // Clamped to 0..count-1; on the first page, Flip(-1) gives target 0, which equals the
        // current page, so it returns without touching the model.
        var target = Math.Clamp(_model.PendingPage + delta, 0, Math.Max(0, count - 1));
        if (target == _model.PendingPage) return;
        var box = PdfReader.PageBox(File.ReadAllBytes(path), target) ?? _box;
        // With no stamp yet, a 320 by 92 point default sits 28 points in from the bottom-right
        // corner; on a 612-wide box at origin 0 that gives X = 264 and Y = 28.
        var stamp = _model.PendingStamp ?? new StampRect(box.X + box.Width - 320 - 28, box.Y + 28, 320, 92);
        // Clamped to the target page's own box, since pages can differ in size.
        _model.SetPlacement(target, Clamp(stamp, box));
    }

    // --- drag and resize ------------------------------------------------------------

    private void OverlayPressed(object sender, PointerRoutedEventArgs e)
    {
        e.Handled = true;
        // Capture keeps Moved and Released events arriving after the pointer leaves the overlay;
        // losing capture only clears _dragging, so nothing is committed then.
        _overlay.CapturePointer(e.Pointer);
        _dragging = true;
        var point = e.GetCurrentPoint(_overlay).Position;
        // A press near a corner handle resizes from that corner; anywhere else moves the stamp,
        // and MoveTo at once recentres it on the press point.
        _drag = HitHandle(point) ?? DragKind.Move;
        MoveTo(e);
    }

    private void OverlayMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        MoveTo(e);
    }

    private void OverlayReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        _overlay.ReleasePointerCapture(e.Pointer);
        // Only the release commits through SetPlacement; the moves before it only set PendingStamp
        // and lay the chip out again.
        MoveTo(e, commit: true);
    }

    /// <summary>The stamp lives in PDF points (bottom-left origin); the overlay draws in pixels
    /// (top-left). This is the one place the two meet, so the flip is exact here and only here.</summary>
    private void MoveTo(PointerRoutedEventArgs e, bool commit = false)
    {
        var point = e.GetCurrentPoint(_overlay).Position;
        var pixelsPerPoint = Scale();
        // A zero scale means there is no usable page width or the image is not sized yet, so no
        // division by it is attempted.
        if (pixelsPerPoint <= 0) return;
        var stamp = _model.PendingStamp ?? StampMetrics.Sized(0, 0, 320);
        var pdfX = _box.X + point.X / pixelsPerPoint;
        // Y is flipped because overlay pixels grow downward from the top while points grow upward
        // from the bottom. For example, a 612 by 792 box drawn at 401.8 by 520 px gives a scale of
        // about 0.657, so a press at (200, 100) maps to about (304.6, 639.7) points.
        var pdfY = _box.Y + (_pageImage.ActualHeight - point.Y) / pixelsPerPoint;
        var next = _drag == DragKind.Move
            ? new StampRect(pdfX - stamp.Width / 2, pdfY - stamp.Height / 2, stamp.Width, stamp.Height)
            : Resize(stamp, pdfX, pdfY, _drag);
        next = Clamp(next, _box);
        if (commit) _model.SetPlacement(_model.PendingPage, next);
        else { _model.PendingStamp = next; LayoutStamp(); }
    }

    /// <summary>Places the chip and its handles over the page; when the height changes noticeably
    /// the chip is built again, otherwise the existing one is resized.</summary>
    private void LayoutStamp()
    {
        _overlay.Width = _pageImage.ActualWidth;
        _overlay.Height = _pageImage.ActualHeight;
        if (_model.PendingStamp is not { } stamp || _pageImage.ActualWidth < 8) return;
        var scale = Scale();
        var left = (stamp.X - _box.X) * scale;
        // The pixel top is the image height minus the stamp's top edge in points (Y + Height),
        // scaled; a stamp at (264, 28, 320, 92) at scale 0.657 lands at left 173.4 and top 441.2,
        // sized 210.2 by 60.4 px.
        var top = (_pageImage.ActualHeight - ((stamp.Y - _box.Y) + stamp.Height) * scale);
        var width = stamp.Width * scale;
        var height = stamp.Height * scale;
        Canvas.SetLeft(_stampHost, left);
        Canvas.SetTop(_stampHost, top);
        _stampHost.Width = width;
        _stampHost.Height = height;
        // Rebuilding only after more than 1.5 px of change avoids creating a new chip on every
        // pointer move; the build height is kept at 24 or more.
        if (Math.Abs(_chipHeight - height) > 1.5)
        {
            _stampHost.Child = StampChip.Build(_model.PreviewSignerName, _model.Settings.Meta, _model.Settings.Theme, Math.Max(24, height));
            _chipHeight = height;
        }
        else if (_stampHost.Child is FrameworkElement chip) { chip.Width = width; chip.Height = height; }
        // The handle order here (NW, NE, SW, SE) matches the DragKind values that HitHandle casts
        // the index to.
        PlaceHandle(_handles[0], left, top);
        PlaceHandle(_handles[1], left + width, top);
        PlaceHandle(_handles[2], left, top + height);
        PlaceHandle(_handles[3], left + width, top + height);
        // Keeps the slider in step with drags; this 1-point tolerance, together with the check in
        // SizeChanged, stops the two from feeding each other.
        if (_size != null && Math.Abs(_size.Value - stamp.Width) > 1) _size.Value = stamp.Width;
    }

    /// <summary>
    /// Pixels per point, from the widths alone; uniform stretch keeps the height ratio the same.
    /// </summary>
    private double Scale() => _box.Width > 0 ? _pageImage.ActualWidth / _box.Width : 0;

    private DragKind? HitHandle(Point pt)
    {
        for (var index = 0; index < _handles.Length; index++)
        {
            var left = Canvas.GetLeft(_handles[index]);
            var top = Canvas.GetTop(_handles[index]);
            // Handles that have not been placed yet have NaN positions and are skipped.
            if (double.IsNaN(left) || double.IsNaN(top)) continue;
            // Left + 5 is the centre of a 10-px handle; the hit square reaches 14 px either side,
            // 28 px across, and the first matching handle wins.
            if (Math.Abs(pt.X - (left + 5)) <= 14 && Math.Abs(pt.Y - (top + 5)) <= 14) return (DragKind)index;
        }
        return null;
    }

    private static StampRect Resize(StampRect stamp, double pdfX, double pdfY, DragKind corner)
    {
        // Top and right are the stamp's edges in points; the dragged corner moves while the
        // opposite corner stays put.
        var right = stamp.X + stamp.Width;
        var top = stamp.Y + stamp.Height;
        // East corners measure the new width from the left edge and west corners back from the
        // right edge; StampMetrics.Sized then supplies the matching height.
        var reach = corner is DragKind.NE or DragKind.SE ? pdfX - stamp.X : right - pdfX;
        var sized = StampMetrics.Sized(0, 0, reach);
        // NW and NE keep the bottom edge Y, while SW and SE keep the top edge, because PDF Y grows
        // upward.
        return corner switch
        {
            DragKind.NW => new StampRect(right - sized.Width, stamp.Y, sized.Width, sized.Height),
            DragKind.NE => new StampRect(stamp.X, stamp.Y, sized.Width, sized.Height),
            DragKind.SW => new StampRect(right - sized.Width, top - sized.Height, sized.Width, sized.Height),
            _ => new StampRect(stamp.X, top - sized.Height, sized.Width, sized.Height),
        };
    }

    /// <summary>Keep the chip on the page: shrink it to fit first, then clamp the corner.</summary>
    private static StampRect Clamp(StampRect stamp, (int X, int Y, int Width, int Height) box)
    {
        var maxWidth = Math.Min(StampMetrics.MaxWidth, box.Width);
        // The width is capped at both StampMetrics.MaxWidth and the page width; if the resulting
        // height still exceeds the page, the width is recomputed from the page height.
        var sized = StampMetrics.Sized(stamp.X, stamp.Y, Math.Min(stamp.Width, maxWidth));
        if (sized.Height > box.Height)
            sized = StampMetrics.Sized(sized.X, sized.Y, box.Height * StampMetrics.Aspect);
        // On a 612-wide box at 0, the X of a 320-wide stamp is held within 0..292.
        var x = Math.Clamp(sized.X, box.X, box.X + box.Width - sized.Width);
        var y = Math.Clamp(sized.Y, box.Y, box.Y + box.Height - sized.Height);
        return sized with { X = x, Y = y };
    }

    private static void PlaceHandle(Border handle, double cx, double cy)
    {
        // Offsets by half the 10-px size so the handle is centred on the corner.
        Canvas.SetLeft(handle, cx - 5);
        Canvas.SetTop(handle, cy - 5);
    }

    private static Border Handle() => new()
    {
        Width = 10,
        Height = 10,
        CornerRadius = new CornerRadius(2),
        Background = Brandkit.Brush(Brandkit.Paper),
        BorderBrush = Brandkit.Brush(Brandkit.GoldInk),
        BorderThickness = new Thickness(1.5),
        IsHitTestVisible = false,
    };

    /// <summary>
    /// The first four values double as handle indices and must stay in this order.
    /// </summary>
    private enum DragKind { NW, NE, SW, SE, Move }

    // --- chrome ---------------------------------------------------------------------

    private void Build()
    {
        var page = new Grid { Background = Brandkit.Brush(Brandkit.Paper) };
        var stack = new StackPanel { Spacing = 0, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };

        stack.Children.Add(Fields.PageHeading(L10n.Get("place_title"), L10n.Get("place_subtitle")));
        stack.Children.Add(Fields.Note(L10n.Get("place_hint")));

        var previewCard = new StackPanel { Spacing = 12 };
        var nav = new Grid();
        var prev = Fields.Button(L10n.Get("place_page_prev"));
        var next = Fields.Button(L10n.Get("place_page_next"));
        prev.Click += (_, _) => Flip(-1);
        next.Click += (_, _) => Flip(1);
        var flips = new StackPanel { Spacing = 8, Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal };
        flips.Children.Add(prev);
        flips.Children.Add(next);
        nav.Children.Add(flips);
        _pageLabel.HorizontalAlignment = HorizontalAlignment.Center;
        nav.Children.Add(_pageLabel);
        var reset = Fields.Button(L10n.Get("place_reset"));
        reset.HorizontalAlignment = HorizontalAlignment.Right;
        reset.Click += (_, _) => { _model.PlaceDefaultStamp(); LayoutStamp(); };
        nav.Children.Add(reset);
        previewCard.Children.Add(nav);
        previewCard.Children.Add(PageStage());
        previewCard.BorderBrush = Brandkit.Brush(Brandkit.Rule);
        previewCard.BorderThickness = new Thickness(1);
        previewCard.Padding = new Thickness(14);
        stack.Children.Add(previewCard);

        var sizing = new StackPanel { Spacing = 4, Margin = new Thickness(0, 14, 0, 0) };
        sizing.Children.Add(Fields.Caption(L10n.Get("place_size")));
        _size = new Slider
        {
            Minimum = StampMetrics.MinWidth,
            Maximum = StampMetrics.MaxWidth,
            StepFrequency = 5,
            Value = Math.Clamp(_model.PendingStamp?.Width ?? StampMetrics.Width, StampMetrics.MinWidth, StampMetrics.MaxWidth),
        };
        _size.ValueChanged += SizeChanged;
        sizing.Children.Add(_size);
        stack.Children.Add(sizing);

        var live = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 14, 0, 0),
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Enabled only once a stamp exists; OnChanged also disables it while signing.
        _sign.IsEnabled = _model.PendingStamp != null;
        _sign.Click += (_, _) => _model.ConfirmPlacedSign();
        live.Children.Add(_sign);
        var cancel = Fields.Button(L10n.Get("action_cancel"));
        cancel.Click += (_, _) => _model.CancelPlacing();
        live.Children.Add(cancel);
        live.Children.Add(_busy);
        stack.Children.Add(live);

        page.Children.Add(new ScrollViewer { Content = stack });
        Border host = new() { Child = page, Padding = new Thickness(28, 24, 28, 24) };
        _root.Children.Add(host);
    }

    private void SizeChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_model.PendingStamp is not { } stamp) return;
        // Ignores changes under one point, which include LayoutStamp writing the stamp width back
        // to the slider.
        if (Math.Abs(stamp.Width - e.NewValue) < 1) return;
        // Resizes about the centre: X shifts by half the width change and Y by half the height
        // change, with the new height taken as the new width divided by Aspect.
        var resized = StampMetrics.Sized(stamp.X + (stamp.Width - e.NewValue) / 2,
            stamp.Y + (stamp.Height - e.NewValue / StampMetrics.Aspect) / 2, e.NewValue);
        _model.SetPlacement(_model.PendingPage, Clamp(resized, _box));
    }
}
