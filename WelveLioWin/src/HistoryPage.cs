/*
 * Shows the history of signed documents as a list of tiles, with a preview column that opens
 * beside it only when the page is wide enough. Paint rebuilds the whole page from History.Records.
 * Adapt picks the list or preview layout, ApplyBody sets the columns, and Refresh rebuilds the
 * tiles and the preview. History.Changed and Brandkit.Changed both lead to a full repaint. Tile
 * clicks, context menus and swipes feed the selection, the rename, delete and remove actions, and
 * the one-document preview cache, all of which live in the fields below.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace WelveLio.Win;

/// <summary>The signing vault — documents WelveLio has signed.</summary>
internal sealed class HistoryPage : IDisposable
{
    private readonly AppModel _model;
    /// <summary>
    /// When true, the header leaves out the title and hint and keeps only the clear button.
    /// </summary>
    private readonly bool _embedded;
    private readonly Grid _root = new();
    /// <summary>
    /// Ids filed into the vault during this page's lifetime; it starts empty for each new page, so
    /// "filed" is not remembered across pages.
    /// </summary>
    private readonly HashSet<Guid> _filed = [];
    private SignedRecord? _selected;
    /// <summary>
    /// Tile of the current selection in the list now shown, so Select can restyle it without
    /// rebuilding the list; Paint and Refresh set it back to null.
    /// </summary>
    private Border? _selectedTile;
    private Grid? _listHost;
    private Border? _previewHost;
    private Grid? _body;
    /// <summary>
    /// Last layout applied, "list" or "preview"; starting empty makes the first real Adapt call
    /// always apply one.
    /// </summary>
    private string _layout = "";
    private bool _showPreview;
    /// <summary>
    /// Guid string of the record whose rasterised pages are held in _previewPages; the cache holds
    /// one document at a time.
    /// </summary>
    private string? _previewId;
    private IReadOnlyList<BitmapImage>? _previewPages;
    /// <summary>
    /// Guid string of the record whose pages are being loaded, so PreviewBody shows a spinner and
    /// LoadPreview does not start a second load for it.
    /// </summary>
    private string? _loadingPreview;
    /// <summary>
    /// Set only while Paint runs, so a nested Paint call returns at once.
    /// </summary>
    private bool _painting;

    public UIElement Root => _root;

    public HistoryPage(AppModel model, bool embedded = false, Guid? select = null)
    {
        _model = model;
        _embedded = embedded;
        // A Guid that matches no record leaves the selection null.
        if (select is Guid id) _selected = model.History.Records.FirstOrDefault(r => r.Id == id);
        // Width changes can switch between list and preview layout without a full repaint.
        _root.SizeChanged += (_, e) => Adapt(e.NewSize.Width);
        model.History.Changed += OnHistory;
        Brandkit.Changed += OnTheme;
        // Before layout ActualWidth is 0, so Adapt returns early here and the list layout stays
        // until the first SizeChanged.
        Paint();
    }

    public void Dispose()
    {
        // Brandkit.Changed is reached through the type itself, so without this the subscription
        // would keep the page alive and repainting after it is gone.
        _model.History.Changed -= OnHistory;
        Brandkit.Changed -= OnTheme;
    }

    /// <summary>
    /// TryEnqueue posts Paint onto the page's own dispatcher queue, so the rebuild runs there
    /// whichever thread raised the event.
    /// </summary>
    private void OnHistory() => _root.DispatcherQueue.TryEnqueue(Paint);
    private void OnTheme() => _root.DispatcherQueue.TryEnqueue(Paint);

    private void Paint()
    {
        if (_painting) return;
        _painting = true;
        // Everything is rebuilt from scratch. The host references are cleared next so that Adapt,
        // Select and LoadPreview, which check them for null, do not touch elements from the
        // discarded tree.
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();
        _listHost = null;
        _previewHost = null;
        _body = null;
        _selectedTile = null;
        // The finally clause clears _painting on the early return for an empty history as well as
        // on an exception.
        try
        {
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _root.Children.Add(Header());
            // With no records, _body stays null, so later Adapt calls only record the mode and
            // build nothing.
            if (_model.History.Records.Count == 0)
            {
                var empty = HistoryCards.Empty();
                Grid.SetRow(empty, 1);
                _root.Children.Add(empty);
                return;
            }
            _body = new Grid();
            _listHost = new Grid();
            _previewHost = new Border();
            _body.Children.Add(_listHost);
            _body.Children.Add(_previewHost);
            Grid.SetRow(_body, 1);
            _root.Children.Add(_body);
            // Adapt may already run ApplyBody and Refresh when the mode changes; the two calls
            // below run in any case, so the new body is always laid out and filled.
            Adapt(_root.ActualWidth);
            ApplyBody();
            Refresh();
        }
        finally { _painting = false; }
    }

    private UIElement Header()
    {
        var grid = new Grid { Padding = new Thickness(22, 18, 22, 10), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (!_embedded)
        {
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(new TextBlock { Text = L10n.Get("history_title"), FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Brandkit.Brush(Brandkit.Ink) });
            stack.Children.Add(new TextBlock { Text = L10n.Get("history_open_hint"), FontSize = 12, Opacity = 0.5, TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(stack);
        }
        // The clear button appears only when there is something to clear; the header is rebuilt on
        // each Paint, so it tracks the count.
        if (_model.History.Records.Count > 0)
        {
            var clear = Fields.Quiet(L10n.Get("history_clear"));
            clear.MinHeight = 36;
            clear.HorizontalAlignment = HorizontalAlignment.Right;
            clear.Click += async (_, _) => await Clear();
            Grid.SetColumn(clear, 1);
            grid.Children.Add(clear);
        }
        return grid;
    }

    private void Adapt(double width)
    {
        // Widths below 8 come from a page not yet laid out and are ignored.
        if (width < 8) return;
        // Two thresholds stop the layout from flickering near one width. At 950 a page showing the
        // preview keeps it, because the test is 950 >= 900, and a page showing the list keeps the
        // list, because 950 < 980.
        bool preview = _showPreview ? width >= 900 : width >= 980;
        string mode = preview ? "preview" : "list";
        if (mode == _layout) return;
        _layout = mode;
        _showPreview = preview;
        // The mode is recorded even when there is no body, so the next Paint uses it.
        if (_body == null || _listHost == null) return;
        ApplyBody();
        Refresh();
    }

    private void ApplyBody()
    {
        if (_body == null || _previewHost == null) return;
        _body.ColumnDefinitions.Clear();
        // The list always takes the star column; in preview mode a fixed 300-wide column is added
        // for the preview host.
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (_showPreview)
        {
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            Grid.SetColumn(_previewHost, 1);
            _previewHost.Visibility = Visibility.Visible;
        }
        else _previewHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>Rebuilds the list column and the preview for the current selection.</summary>
    private void Refresh()
    {
        if (_listHost == null || _previewHost == null) return;
        // A selection whose record has left History, for example after a remove or clear, is
        // dropped before the tiles are built.
        if (_selected is not null && !_model.History.Records.Any(r => r.Id == _selected.Id)) _selected = null;
        // Row sets _selectedTile again while it builds the tile of the selected record.
        _selectedTile = null;
        _listHost.Children.Clear();
        _listHost.Children.Add(Table());
        _previewHost.Background = Brandkit.Brush(Brandkit.Paper);
        _previewHost.BorderBrush = Brandkit.Brush(Brandkit.Hairline);
        _previewHost.BorderThickness = new Thickness(1, 0, 0, 0);
        _previewHost.Padding = new Thickness(22, 24, 22, 22);
        // In list mode the preview host is collapsed and emptied, so no preview load is started.
        _previewHost.Child = _showPreview ? PreviewBody() : null;
    }

    private UIElement Table()
    {
        var card = new Border
        {
            Margin = new Thickness(16, 0, 16, 16),
            CornerRadius = new CornerRadius(18),
            Background = Brandkit.Brush(Brandkit.Paper),
            BorderBrush = Brandkit.Brush(Brandkit.Hairline),
            BorderThickness = new Thickness(1),
        };
        var list = new StackPanel { Spacing = 2, Padding = new Thickness(8) };
        // Tiles follow the order of History.Records.
        foreach (var record in _model.History.Records)
            list.Children.Add(Row(record));
        card.Child = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        return card;
    }

    private UIElement Row(SignedRecord record)
    {
        // A record counts as alive only if its path is non-empty and the file exists now. A
        // missing file gives a faded tile, a "missing" suffix, no swipe actions and a menu that
        // offers only removal from history.
        bool alive = Alive(record);
        bool selected = _selected?.Id == record.Id;
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = record.FileName,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brandkit.Brush(Brandkit.Ink),
        });
        var first = record.SignedAt.ToString("g") + " · " + record.Signer;
        if (!alive) first += " · " + L10n.Get("history_missing");
        text.Children.Add(new TextBlock
        {
            Text = first,
            FontSize = 12,
            Opacity = 0.5,
            TextWrapping = TextWrapping.Wrap,
        });

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The glyph colour reflects record.Verified: Crimson when verified, GoldInk otherwise.
        var glyph = Glyphs.Well("\uEA90", record.Verified ? Brandkit.Crimson : Brandkit.GoldInk, 34);
        glyph.Opacity = alive ? 1 : 0.45;
        grid.Children.Add(glyph);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var mark = Glyphs.SignedMark(record.Verified, 22);
        mark.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(mark,
            L10n.Get(record.Verified ? "vault_signed" : "vault_signed_problem"));
        Grid.SetColumn(mark, 2);
        grid.Children.Add(mark);

        var tile = new Border
        {
            Child = grid,
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(12),
            Opacity = alive ? 1 : 0.62,
            Background = Brandkit.Brush(selected ? Brandkit.AccentWash : Colors.Transparent),
            BorderBrush = Brandkit.Brush(selected ? Brandkit.Accent : Colors.Transparent),
            BorderThickness = new Thickness(selected ? 1 : 0),
        };
        // Hovering the selected tile does nothing, so its accent wash stays.
        tile.PointerEntered += (_, _) =>
        {
            if (_selected?.Id == record.Id) return;
            tile.Background = Brandkit.Brush(Brandkit.Wash(Brandkit.Ink, 12));
        };
        // On exit the selected tile gets its accent wash back and any other tile goes transparent,
        // undoing the hover wash.
        tile.PointerExited += (_, _) =>
            tile.Background = Brandkit.Brush(_selected?.Id == record.Id ? Brandkit.AccentWash : Colors.Transparent);
        tile.Tapped += (_, _) => Select(record, tile);
        // Handled stops the double tap from going further up the tree; the tile then opens the
        // file with its default application.
        tile.DoubleTapped += (_, e) => { e.Handled = true; Open(record); };
        tile.ContextFlyout = Menu(record);
        if (selected) _selectedTile = tile;

        var swipe = new SwipeControl { Content = tile };
        // Swipe actions are offered only for files that still exist, since each one acts on the
        // file on disk.
        if (alive)
        {
            var items = new SwipeItems { Mode = SwipeMode.Reveal };
            var verify = new SwipeItem { Text = L10n.Get("history_verify"), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x0F, 0x4C, 0x81)) };
            verify.Invoked += (_, _) => _model.ShowVerify(record.Path);
            items.Add(verify);
            var rename = new SwipeItem { Text = L10n.Get("history_rename"), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x8A, 0x6A, 0x2E)) };
            rename.Invoked += async (_, _) => await Rename(record);
            items.Add(rename);
            var remove = new SwipeItem { Text = L10n.Get("action_delete"), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xB4, 0x23, 0x18)) };
            remove.Invoked += async (_, _) => await Delete(record);
            items.Add(remove);
            swipe.RightItems = items;
        }
        return swipe;
    }

    private MenuFlyout Menu(SignedRecord record)
    {
        var menu = new MenuFlyout();
        // Actions that touch the file are listed only when it exists; removal from history is
        // appended in every case.
        if (Alive(record))
        {
            var open = new MenuFlyoutItem { Text = L10n.Get("action_open") };
            open.Click += (_, _) => Open(record);
            menu.Items.Add(open);
            var reveal = new MenuFlyoutItem { Text = L10n.Get("action_reveal") };
            reveal.Click += (_, _) => Reveal(record);
            menu.Items.Add(reveal);
            var verify = new MenuFlyoutItem { Text = L10n.Get("tab_verify") };
            verify.Click += (_, _) => _model.ShowVerify(record.Path);
            menu.Items.Add(verify);
            var rename = new MenuFlyoutItem { Text = L10n.Get("history_rename") };
            rename.Click += async (_, _) => await Rename(record);
            menu.Items.Add(rename);
            // Filing is offered only while the vault is unlocked. An id already in _filed shows as
            // filed and disabled.
            if (_model.Vault.IsUnlocked)
            {
                var file = new MenuFlyoutItem { Text = L10n.Get(_filed.Contains(record.Id) ? "history_filed" : "history_file") };
                file.IsEnabled = !_filed.Contains(record.Id);
                // The id is recorded and the item disabled only when FileAsync reports success;
                // after a false result the item stays enabled so the user can retry.
                file.Click += async (_, _) => { if (await _model.Vault.FileAsync(record.Path)) { _filed.Add(record.Id); file.Text = L10n.Get("history_filed"); file.IsEnabled = false; } };
                menu.Items.Add(file);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            var delete = new MenuFlyoutItem
            {
                Text = L10n.Get("action_delete"),
                Icon = new FontIcon { Glyph = "\uE74D" },
                Foreground = Brandkit.Brush(Brandkit.DangerInk),
            };
            delete.Click += async (_, _) => await Delete(record);
            menu.Items.Add(delete);
        }
        // Unlike Delete, which goes through History.DeleteFile, this calls History.Remove and
        // shows no confirmation.
        var removeItem = new MenuFlyoutItem { Text = L10n.Get("history_remove") };
        removeItem.Click += (_, _) =>
        {
            // The selection is cleared first so the repaint that follows does not try to preview a
            // record that is gone.
            if (_selected?.Id == record.Id) _selected = null;
            _model.History.Remove(record);
        };
        menu.Items.Add(removeItem);
        return menu;
    }

    private UIElement PreviewBody()
    {
        // The preview has three states: a hint when nothing is selected, the cached pages when
        // they belong to the selection, and otherwise a placeholder.
        if (_selected is not { } record)
        {
            var none = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            none.Children.Add(Glyphs.Well("\uE8A5", Brandkit.GoldInk, 52));
            none.Children.Add(new TextBlock { Text = L10n.Get("vault_preview_none"), FontWeight = FontWeights.SemiBold, Foreground = Brandkit.Brush(Brandkit.Ink), HorizontalAlignment = HorizontalAlignment.Center });
            none.Children.Add(new TextBlock { Text = L10n.Get("vault_preview_none_hint"), Opacity = 0.55, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            return none;
        }
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        UIElement content;
        // Pages are shown only when the cache is non-empty and keyed to the selected id, so pages
        // left from another record are never displayed.
        if (_previewPages is { Count: > 0 } pages && _previewId == record.Id.ToString())
        {
            var stack = new StackPanel { Spacing = 12 };
            foreach (var page in _previewPages)
                stack.Children.Add(new Border
                {
                    Child = new Image { Source = page, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
                    CornerRadius = new CornerRadius(8),
                    Background = Brandkit.Brush(Brandkit.Ivory),
                    BorderBrush = Brandkit.Brush(Brandkit.Hairline),
                    BorderThickness = new Thickness(1),
                });
            content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        else
        {
            var placeholder = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The placeholder shows, in order of precedence, a missing-file note, a spinner while
            // this record is loading, or a large glyph while a load starts.
            if (!Alive(record))
                placeholder.Children.Add(new TextBlock { Text = L10n.Get("history_missing"), Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center });
            else if (_loadingPreview == record.Id.ToString())
                placeholder.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28 });
            else
            {
                placeholder.Children.Add(Glyphs.Well("\uEA90", Brandkit.Crimson, 72));
                // LoadPreview sets _loadingPreview before its first await, so when the call
                // returns the check below is true and the recursive call returns the spinner
                // state.
                if (_showPreview) _ = LoadPreview(record);
                // A load that has begun shows its spinner; the caller assigns what this returns.
                if (_loadingPreview == record.Id.ToString()) return PreviewBody();
            }
            content = placeholder;
        }
        grid.Children.Add(new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            Background = Brandkit.Brush(Brandkit.Ivory),
        });
        var caption = new StackPanel { Spacing = 6, Margin = new Thickness(0, 14, 0, 0) };
        caption.Children.Add(new TextBlock { Text = record.FileName, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        caption.Children.Add(new TextBlock { Text = record.Signer + " · " + record.SignedAt.ToString("g"), Opacity = 0.5, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        Grid.SetRow(caption, 1);
        grid.Children.Add(caption);
        return grid;
    }

    /// <summary>
    /// Rasterises the selected document into _previewPages and repaints the preview host before and
    /// after the load.
    /// </summary>
    private async Task LoadPreview(SignedRecord record)
    {
        string id = record.Id.ToString();
        // The _previewId check also stops repeated loads. If a document yields no pages,
        // _previewId equals its id but the count test in PreviewBody fails, and this early return
        // keeps the placeholder glyph instead of loading again.
        if (_previewId == id || _loadingPreview == id || !Alive(record)) return;
        _loadingPreview = id;
        // Shows the spinner right away; PreviewBody sees _loadingPreview set and takes the spinner
        // branch.
        if (_previewHost != null && _showPreview) _previewHost.Child = PreviewBody();
        var pages = await PdfPreview.DocumentAsync(record.Path, 400u, 60);
        // The reader may have moved on while the pages were rasterising.
        if (_selected?.Id != record.Id) { if (_loadingPreview == id) _loadingPreview = null; return; }
        // The old pages are replaced, so the cache now belongs to this record alone.
        _previewId = id;
        _previewPages = pages;
        _loadingPreview = null;
        if (_previewHost != null && _showPreview) _previewHost.Child = PreviewBody();
    }

    private void Select(SignedRecord record, Border tile)
    {
        // Only the tile that was selected before is reset, so tapping the selected tile again
        // leaves it styled.
        if (_selectedTile != null && !ReferenceEquals(_selectedTile, tile))
        {
            _selectedTile.Background = Brandkit.Brush(Colors.Transparent);
            _selectedTile.BorderThickness = new Thickness(0);
        }
        _selected = record;
        _selectedTile = tile;
        tile.Background = Brandkit.Brush(Brandkit.AccentWash);
        tile.BorderBrush = Brandkit.Brush(Brandkit.Accent);
        tile.BorderThickness = new Thickness(1);
        // In list mode the selection is only recorded; the preview is built when the page next
        // shows it.
        if (_previewHost == null || !_showPreview) return;
        _previewHost.Child = PreviewBody();
    }

    private static bool Alive(SignedRecord record) => !string.IsNullOrEmpty(record.Path) && File.Exists(record.Path);

    private static void Open(SignedRecord record)
    {
        if (!Alive(record)) return;
        // UseShellExecute hands the path to the shell, which opens it with the application
        // registered for its type.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(record.Path) { UseShellExecute = true });
    }

    private static void Reveal(SignedRecord record)
    {
        if (!Alive(record)) return;
        // Explorer's /select switch opens the folder with the file highlighted; the path is quoted
        // so that spaces in it survive.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + record.Path + "\"") { UseShellExecute = true });
    }

    private async Task Rename(SignedRecord record)
    {
        if (!Alive(record)) return;
        // The box starts with the name DocumentHistory.EditableName derives from the stored file
        // name.
        var field = new TextBox { Text = DocumentHistory.EditableName(record.FileName), MinWidth = 320, IsSpellCheckEnabled = false };
        // Focus and select-all wait for Loaded, because the box cannot take focus before the
        // dialog has shown it.
        field.Loaded += (_, _) => { field.Focus(FocusState.Programmatic); field.SelectAll(); };
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock { Text = L10n.Get("history_rename_message"), TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        content.Children.Add(field);
        var dialog = new ContentDialog
        {
            Title = L10n.Get("history_rename_title"),
            Content = content,
            PrimaryButtonText = L10n.Get("history_rename"),
            CloseButtonText = L10n.Get("action_cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = _root.XamlRoot,
        };
        Fields.Theme(dialog);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Each failed result maps to a localisation key for the report dialog; results without
        // their own entry fall back to the generic failure message.
        string? error = _model.History.Rename(record, field.Text) switch
        {
            DocumentHistory.RenameResult.Renamed => null,
            DocumentHistory.RenameResult.Empty => "history_rename_empty",
            DocumentHistory.RenameResult.Exists => "history_rename_exists",
            _ => "history_rename_failed",
        };
        if (error == null)
        {
            // Keep the reader on the same document under its new name.
            if (_selected?.Id == record.Id) { _selected = _model.History.Records.FirstOrDefault(r => r.Id == record.Id); _previewId = null; }
            return;
        }
        var report = new ContentDialog { Title = "WelveLio", Content = L10n.Get(error), CloseButtonText = L10n.Get("action_done"), XamlRoot = _root.XamlRoot };
        Fields.Theme(report);
        await report.ShowAsync();
    }

    private async Task Delete(SignedRecord record)
    {
        // The default button is Close, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            Title = L10n.Get("history_delete_title"),
            Content = new TextBlock { Text = L10n.Get("history_delete_message"), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = L10n.Get("action_delete"),
            CloseButtonText = L10n.Get("action_cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = _root.XamlRoot,
        };
        Fields.Theme(dialog);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The selection and the preview cache are dropped before the delete runs, even if the
        // delete then fails.
        if (_selected?.Id == record.Id) { _selected = null; _previewId = null; _previewPages = null; }
        // A true result from DeleteFile means success; the page is repainted through
        // History.Changed, not here.
        if (_model.History.DeleteFile(record)) return;
        var report = new ContentDialog { Title = "WelveLio", Content = L10n.Get("history_delete_failed"), CloseButtonText = L10n.Get("action_done"), XamlRoot = _root.XamlRoot };
        Fields.Theme(report);
        await report.ShowAsync();
    }

    private async Task Clear()
    {
        // The dialog confirms the action, with Cancel as the default button.
        var dialog = new ContentDialog
        {
            Title = L10n.Get("history_clear_title"),
            Content = L10n.Get("history_clear_body"),
            PrimaryButtonText = L10n.Get("history_clear"),
            CloseButtonText = L10n.Get("action_cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = _root.XamlRoot,
        };
        Fields.Theme(dialog);
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The selection goes first; History.Clear is then expected to raise Changed, which
            // leads to the repaint that shows the empty state.
            _selected = null;
            _model.History.Clear();
        }
    }
}
