/*
 * Shows one clickable tile per slide of the slideshow's deck, and clicking a tile asks the
 * slideshow window to jump to that slide. The constructor subscribes to the slideshow's deck,
 * slide, pause and close events, and OnClosed removes those same four handlers. Each rebuild
 * creates the tiles at once on the UI thread, then decodes image thumbnails and fingerprints files
 * for labels in the background. A generation counter shared by both background tasks makes them
 * drop results that belong to an older deck. Loaded labels feed tile tooltips and a search filter,
 * and a small modal dialog edits them through the label store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Melraren.Models;
using Melraren.Services;

namespace Melraren;

/// <summary>
/// Photo Booth-style click-to-jump panel: clicking a slide makes it the one shown on the TV.
/// </summary>
public partial class JumpPanelWindow : Window
{
    private readonly SlideshowWindow _slideshow;
    private readonly SlideLabelStore _labelStore;
    /// <summary>
    /// Tile currently drawn with the blue border; its brush is reset before another tile is
    /// highlighted, so at most one tile shows as current.
    /// </summary>
    private Border? _highlightedTile;
    /// <summary>
    /// Keyed by deck position, refilled on every rebuild; filter, tooltip and highlight logic all
    /// rely on index i meaning deck[i].
    /// </summary>
    private readonly Dictionary<int, Border> _tilesByIndex = new();
    /// <summary>
    /// An entry appears only after LoadLabelsAsync has fingerprinted that slide; EditLabels refuses
    /// to open without one.
    /// </summary>
    private readonly Dictionary<int, string> _fingerprintByIndex = new();
    private readonly Dictionary<int, List<string>> _labelsByIndex = new();
    /// <summary>
    /// Incremented on each rebuild; each background task captures the value at its start and
    /// abandons its work once it no longer matches.
    /// </summary>
    private int _thumbGeneration;

    public JumpPanelWindow(SlideshowWindow slideshow, string contentFolder)
    {
        InitializeComponent();
        WindowTheme.ApplyDark(this);
        _slideshow = slideshow;
        _labelStore = new SlideLabelStore(contentFolder);

        // The slideshow holds references to these handlers; OnClosed removes the same four, so a
        // closed panel stops reacting to the slideshow.
        _slideshow.DeckLoaded += RebuildThumbnails;
        _slideshow.SlideChanged += HighlightSlide;
        _slideshow.PauseStateChanged += OnPauseStateChanged;
        _slideshow.Closed += OnSlideshowClosed;

        PositionOnPrimaryMonitor();

        // Run once here so the panel reflects the deck and pause state that exist when it opens,
        // rather than waiting for the next event.
        RebuildThumbnails();
        OnPauseStateChanged(_slideshow.IsPaused);
    }

    /// <summary>
    /// Centre the window on the primary display.
    /// </summary>
    private void PositionOnPrimaryMonitor()
    {
        // WorkArea excludes the taskbar. With a work area 1920 wide at Left 0 and a Width of 900,
        // Left becomes (1920 - 900) / 2 = 510.
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;
    }

    private void RebuildThumbnails()
    {
        ThumbnailList.Items.Clear();
        _highlightedTile = null;
        _tilesByIndex.Clear();
        _fingerprintByIndex.Clear();
        _labelsByIndex.Clear();
        // A deck reload must invalidate any thumbnail still decoding in the background,
        // or it would stamp its old image onto this new slide's tile.
        _thumbGeneration++;

        var deck = _slideshow.Deck;
        var pending = new List<(int Index, string Path, Image Target)>();
        for (int i = 0; i < deck.Count; i++)
        {
            // Only image slides hand back an Image target; other slide types get a
            // glyph-and-filename tile and are never queued for decoding.
            var tile = CreateTile(deck[i], i, out Image? imageTarget);
            _tilesByIndex[i] = tile;
            ThumbnailList.Items.Add(tile);
            if (imageTarget != null)
                pending.Add((i, deck[i].FilePath, imageTarget));
        }

        // Tiles go in immediately; thumbnails stream in as they decode, so a 50-slide deck
        // shows tiles instantly instead of blocking the panel's open on decoding every file.
        if (deck.Count > 0 && _slideshow.CurrentIndex < deck.Count)
            HighlightSlide(_slideshow.CurrentIndex);
        // Discarded task: runs on the UI thread until its first await, so decoding happens on the
        // thread pool while Source is assigned back on the dispatcher.
        _ = LoadThumbnailsAsync(pending, _thumbGeneration);

        // The paths are copied to a new list, so the background task reads a snapshot rather than
        // the live deck.
        _ = LoadLabelsAsync(deck.Select(d => d.FilePath).ToList());
        // Applies any search text already typed to the new tiles; labels are not loaded yet, so
        // only number and file name can match until LoadLabelsAsync filters again.
        ApplyFilter();
    }

    /// <summary>
    /// Decodes sequentially in deck order, one file per Task.Run. The generation is checked before
    /// each decode and again after it.
    /// </summary>
    private async Task LoadThumbnailsAsync(List<(int Index, string Path, Image Target)> pending, int generation)
    {
        foreach (var (_, path, target) in pending)
        {
            if (generation != _thumbGeneration)
                return;
            var image = await Task.Run<BitmapSource?>(() =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not kept open.
                    // DecodePixelWidth 320 keeps memory well below a full-size photo while still
                    // covering the 168-pixel tile.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.DecodePixelWidth = 320;
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    bitmap.EndInit();
                    // Freezing lets the bitmap, created on a pool thread, be assigned to Source on
                    // the UI thread.
                    bitmap.Freeze();
                    return bitmap;
                }
                catch (Exception ex)
                {
                    Log.Error($"Thumbnail decode failed for '{path}'", ex);
                    // A failed decode is logged and leaves that tile's image empty; the loop
                    // carries on with the next slide.
                    return null;
                }
            });
            // Re-check after the await: a deck reload may have happened while we were decoding.
            if (generation != _thumbGeneration)
                return;
            if (image != null)
                target.Source = image;
        }
    }

    private async Task LoadLabelsAsync(List<string> filePaths)
    {
        // Captured before the await, so a rebuild during fingerprinting discards this whole batch
        // of results.
        int generation = _thumbGeneration;
        var results = await Task.Run(() =>
        {
            var result = new List<(int Index, string Fingerprint, List<string> Labels)>();
            for (int i = 0; i < filePaths.Count; i++)
            {
                try
                {
                    string fingerprint = SlideLabelStore.Fingerprint(filePaths[i]);
                    // A file that throws is left out of the result, so its index never gets a
                    // fingerprint and EditLabels keeps reporting that indexing is still running.
                    result.Add((i, fingerprint, _labelStore.GetLabels(fingerprint).ToList()));
                }
                catch (Exception ex)
                {
                    Log.Error($"Fingerprinting failed for '{filePaths[i]}'", ex);
                }
            }
            return result;
        });
        if (generation != _thumbGeneration)
            return;
        foreach (var (index, fingerprint, labels) in results)
        {
            _fingerprintByIndex[index] = fingerprint;
            _labelsByIndex[index] = labels;
            UpdateTileTooltip(index);
        }
        // Filters again now that labels are part of each slide's searchable text.
        ApplyFilter();
    }

    private void UpdateTileTooltip(int index)
    {
        if (!_tilesByIndex.TryGetValue(index, out var tile))
            return;
        // For index 2 with labels dental and xray, the tooltip reads "Slide 3 - dental, xray".
        var labels = _labelsByIndex.TryGetValue(index, out var l) ? l : [];
        tile.ToolTip = labels.Count > 0
            ? $"Slide {index + 1} - {string.Join(", ", labels)}"
            : $"Slide {index + 1} - no labels yet (click ✎ to add)";
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Each space-separated term must appear (AND), case-insensitively, as a substring of the
        // slide's text. Example: "xray 3" on index 2 with labels dental, xray and file scan.png
        // builds "dental xray 3 scan", and both terms are found.
        var terms = SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var deck = _slideshow.Deck;
        foreach (var (index, tile) in _tilesByIndex)
        {
            // An empty or whitespace-only search shows every tile.
            if (terms.Length == 0)
            {
                tile.Visibility = Visibility.Visible;
                continue;
            }
            string haystack = string.Join(' ',
                _labelsByIndex.TryGetValue(index, out var labels) ? string.Join(' ', labels) : "",
                $"{index + 1}",
                index < deck.Count ? Path.GetFileNameWithoutExtension(deck[index].FilePath) : "");
            bool match = terms.All(t => haystack.Contains(t, StringComparison.OrdinalIgnoreCase));
            tile.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void EditLabels(int index)
    {
        // Without a fingerprint there is no key to store labels under, so the edit waits until the
        // background indexing has reached this slide.
        if (!_fingerprintByIndex.TryGetValue(index, out var fingerprint))
        {
            StatusText.Text = "Still indexing slides - try again in a second.";
            return;
        }
        var current = _labelsByIndex.TryGetValue(index, out var l) ? l : [];

        // A plain modal string prompt - no modeless-window/visual coupling, so a deck
        // reload can't leave it dangling.
        var dialog = new LabelEditDialog(index + 1, string.Join(", ", current)) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        // Splits on commas, trims, and drops empty entries: "dental, , xray " gives [dental,
        // xray].
        var labels = dialog.LabelsText
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        _labelStore.SetLabels(fingerprint, labels);
        // Re-read from the store rather than reusing the typed list, so the cache matches whatever
        // the store actually kept.
        _labelsByIndex[index] = _labelStore.GetLabels(fingerprint).ToList();
        UpdateTileTooltip(index);
        ApplyFilter();
    }

    private Border CreateTile(SlideItem item, int index, out Image? imageTarget)
    {
        // Null unless the slide is an image; RebuildThumbnails queues a decode only for non-null
        // targets.
        imageTarget = null;
        FrameworkElement content;
        if (item.Type == SlideType.Image)
        {
            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            imageTarget = image;
            content = image;
        }
        else
        {
            content = MakeLabelTile("▶", Path.GetFileName(item.FilePath));
        }

        var inner = new Border
        {
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(20, 23, 30)),
            Child = content
        };

        var number = new TextBlock
        {
            Text = (index + 1).ToString(),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };

        var editLabels = new TextBlock
        {
            Text = "✎",
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
            Padding = new Thickness(7, 2, 7, 3),
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Edit search labels"
        };
        // Marking the click handled keeps it from also reaching the enclosing tile, so the pencil
        // edits labels without jumping to the slide.
        editLabels.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            EditLabels(index);
        };

        // Grid children overlap in the order added: the picture is drawn first, with the number in
        // the top-left and the pencil in the bottom-right above it.
        var overlay = new Grid();
        overlay.Children.Add(inner);
        overlay.Children.Add(number);
        overlay.Children.Add(editLabels);

        var border = new Border
        {
            Width = 168,
            Height = 96,
            Margin = new Thickness(6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(3),
            BorderBrush = Brushes.Transparent,
            Background = new SolidColorBrush(Color.FromRgb(42, 45, 54)),
            Child = overlay,
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = index
        };
        border.MouseLeftButtonUp += (_, _) =>
        {
            // A jump that throws is logged instead of escaping the click handler.
            try { _slideshow.JumpToSlide(index); }
            catch (Exception ex) { Log.Error("JumpToSlide failed", ex); }
        };
        return border;
    }

    /// <summary>
    /// Glyph + filename tile for slides that are not images.
    /// </summary>
    private static FrameworkElement MakeLabelTile(string glyph, string fileName)
    {
        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        stack.Children.Add(new TextBlock
        {
            Text = glyph,
            FontSize = 28,
            Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = fileName,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(155, 160, 171)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(4, 4, 4, 0)
        });
        return stack;
    }

    private void HighlightSlide(int index)
    {
        if (_highlightedTile != null)
            _highlightedTile.BorderBrush = Brushes.Transparent;

        // Uses the position in ThumbnailList.Items as the deck index, which holds because tiles
        // are added in deck order. An out-of-range index only clears the old highlight.
        if (index >= 0 && index < ThumbnailList.Items.Count)
        {
            if (ThumbnailList.Items[index] is Border border)
            {
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 123, 228));
                _highlightedTile = border;
                // Scrolls the list so the current slide stays visible as the slideshow advances.
                border.BringIntoView();
            }
        }
    }

    private void OnPauseStateChanged(bool paused)
    {
        // Resume can be clicked only while autoplay is paused.
        ResumeButton.IsEnabled = paused;
        StatusText.Text = paused
            ? "Autoplay paused - showing your selected slide."
            : "Click a slide to show it on the TV. Autoplay pauses until you resume.";
    }

    private void ResumeButton_Click(object sender, RoutedEventArgs e) => _slideshow.Resume();

    /// <summary>
    /// The panel closes together with the slideshow window it controls.
    /// </summary>
    private void OnSlideshowClosed(object? sender, EventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _slideshow.DeckLoaded -= RebuildThumbnails;
        _slideshow.SlideChanged -= HighlightSlide;
        _slideshow.PauseStateChanged -= OnPauseStateChanged;
        _slideshow.Closed -= OnSlideshowClosed;
        base.OnClosed(e);
    }
}

/// <summary>
/// Tiny dark labels prompt (owner-window-centred modal).
/// </summary>
internal sealed class LabelEditDialog : Window
{
    private readonly System.Windows.Controls.TextBox _input;

    /// <summary>
    /// Raw comma-separated text, read by the caller after ShowDialog returns; the caller does the
    /// parsing.
    /// </summary>
    public string LabelsText => _input.Text;

    public LabelEditDialog(int slideNumber, string currentLabels)
    {
        Title = $"Labels for slide {slideNumber}";
        Melraren.Services.WindowTheme.ApplyDark(this);
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(27, 29, 35));

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Search labels, separated by commas (e.g. dental, xray, senior):",
            Foreground = new SolidColorBrush(Color.FromRgb(155, 160, 171)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        _input = new System.Windows.Controls.TextBox
        {
            Text = currentLabels,
            FontSize = 14,
            Padding = new Thickness(8, 6, 8, 6),
            Background = new SolidColorBrush(Color.FromRgb(42, 45, 54)),
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 61, 70))
        };
        panel.Children.Add(_input);

        var save = new System.Windows.Controls.Button
        {
            Content = "Save",
            Padding = new Thickness(18, 7, 18, 7),
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(46, 123, 228)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            IsDefault = true
        };
        // Setting DialogResult closes the modal and makes ShowDialog return true; the IsCancel
        // button closes it with a non-true result, which EditLabels treats as no change.
        save.Click += (_, _) => DialogResult = true;
        var cancel = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Padding = new Thickness(18, 7, 18, 7),
            Background = new SolidColorBrush(Color.FromRgb(58, 61, 70)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            IsCancel = true
        };
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // Cancel is added first so Save sits at the right edge.
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        Content = panel;

        // Focus is set on Loaded because the text box cannot take focus before the window is
        // shown; SelectAll lets typing replace the existing labels.
        Loaded += (_, _) =>
        {
            _input.Focus();
            _input.SelectAll();
        };
    }
}
