/*
 * Renders a book's content blocks from the attached view model into one of two panels: a scroll
 * panel or a paginated panel, chosen by the reading mode. AttachVm wires the view model's events
 * and sets its page-height callback, which builds the same controls in an off-screen panel and
 * returns the measured height. Image sizes are decoded once per path and cached for both measuring
 * and rendering. The class also copies selected text to the clipboard and fades the top and bottom
 * bars in and out as the pointer nears the screen edges, using two hide timers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.VisualTree;
using SolnoLix.ViewModels;
using SolnoLix.Services.Epub;
using SolnoLix.Controls;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolnoLix.Views;

public partial class EpubReaderView : UserControl
{
    /// <summary>
    /// The attached view model; while it is null, every handler below returns early and nothing is
    /// rendered.
    /// </summary>
    private EpubReaderViewModel? _vm;
    private bool _isResizingToc;
    private Point _resizeStartPos;
    private double _resizeStartWidth;
    private Point? _paginatedPressPos;
    /// <summary>
    /// Distance in pixels from the top or bottom edge of RootGrid within which the pointer reveals
    /// the hidden bar.
    /// </summary>
    private const double EdgeRevealZonePx = 16;
    /// <summary>
    /// One hide timer per bar, so each bar hides on its own; OnHideTimerTick takes a flag that
    /// selects which timer and bar it acts on.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _topHideTimer;
    private readonly Avalonia.Threading.DispatcherTimer _bottomHideTimer;
    /// <summary>
    /// Image sizes keyed by resource path. A null value records a failed or zero-sized decode, so
    /// that path is not read again.
    /// </summary>
    private readonly Dictionary<string, Size?> _imageSizeCache = new();

    /// <summary>
    /// Detaches from the previous view model before attaching the new one, so the old model no
    /// longer raises events into this view or measures pages through it.
    /// </summary>
    private void AttachVm(EpubReaderViewModel? vm)
    {
        if (_vm != null)
        {
            _vm.ContentUpdated -= OnContentUpdated;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.PageHeightMeasurer = null;
        }

        _vm = vm;
        // Cached sizes belong to the previous book's resource paths, so the cache is emptied on
        // every attach.
        _imageSizeCache.Clear();

        if (_vm != null)
        {
            _vm.ContentUpdated += OnContentUpdated;
            _vm.PropertyChanged += OnVmPropertyChanged;
            // The lambda reads the _vm field when it is called, not when it is created. Detaching
            // sets the callback to null, so the lambda never outlives its model.
            _vm.PageHeightMeasurer = blocks => MeasurePageHeight(blocks, _vm);
            // Pushes the current host size before RenderBlocks, which reads column width and
            // viewport height from the view model.
            _vm.UpdateViewportSize(ReadingHost.Bounds.Width, ReadingHost.Bounds.Height);
            RenderBlocks();
            UpdateFullscreenBarsOverlay();
        }
        else
        {
            // With no model attached, both panels are emptied so no stale content stays on screen.
            ScrollBlocksPanel.Children.Clear();
            PaginatedBlocksPanel.Children.Clear();
        }
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm == null)
            return;

        // Updates are posted to the UI thread rather than run inline within the property-change
        // notification.
        if (e.PropertyName is nameof(EpubReaderViewModel.ShowBars) or nameof(EpubReaderViewModel.IsFullscreen))
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateFullscreenBarsOverlay);

        // When the options panel closes, keyboard focus returns to the reading host. The call is
        // posted at Input priority so it runs after the current change is processed.
        if (e.PropertyName == nameof(EpubReaderViewModel.IsOptionsOpen) && !_vm.IsOptionsOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ReadingHost.Focus(Avalonia.Input.NavigationMethod.Unspecified),
                Avalonia.Threading.DispatcherPriority.Input);

        // In scroll mode with a full-page first image, a padding change requires a full rebuild,
        // because image sizes are fixed from viewport values when the controls are built.
        if (e.PropertyName == nameof(EpubReaderViewModel.PagePadding)
            && _vm.IsScrollMode && _vm.IsFullPageFirstImage)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RenderBlocks);
        }
    }

    private void OnContentUpdated()
    {
        // The content event can arrive from any thread, so the rebuild is marshalled to the UI
        // thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            RenderBlocks();

            // A new chapter starts at the top in scroll mode. Paginated mode keeps no scroll
            // offset here.
            if (_vm?.IsScrollMode == true)
            {
                ChapterScroll.Offset = new Vector(0, 0);
            }
        });
    }

    private void RenderBlocks()
    {
        if (_vm == null)
            return;

        // Only the panel for the current mode is filled. The other panel is cleared so it holds no
        // controls from an earlier mode.
        var targetPanel = _vm.IsPaginatedMode ? PaginatedBlocksPanel : ScrollBlocksPanel;
        var inactivePanel = _vm.IsPaginatedMode ? ScrollBlocksPanel : PaginatedBlocksPanel;

        inactivePanel.Children.Clear();
        targetPanel.Children.Clear();
        PopulateBlocksPanel(targetPanel, _vm.VisibleBlocks, _vm, false);

        // After rebuilding, hook up selection exclusivity so only one paragraph
        // keeps a selection at a time.
        foreach (var para in targetPanel.GetVisualDescendants().OfType<JustifiedParagraphControl>())
        {
            var captured = para;
            // Each handler queries the panel's descendants afresh when a selection starts. It
            // clears every other justified paragraph and all grouped text blocks, leaving only the
            // paragraph where selection began.
            para.SelectionStarted += () =>
            {
                foreach (var other in targetPanel.GetVisualDescendants().OfType<JustifiedParagraphControl>())
                    if (!ReferenceEquals(other, captured))
                        other.ClearSelection();
                // Also clear plain SelectableTextBlock selections
                foreach (var tb in targetPanel.GetVisualDescendants().OfType<SelectableTextBlock>())
                    tb.ClearSelection();
            };
        }
    }

    /// <summary>
    /// Collects selections from the active panel in visual-tree order and joins them with a blank
    /// line; for example, "A" and "B" become "A", two newlines, "B". Returns false when no model is
    /// attached, nothing is selected, or no clipboard is available.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> TryCopySelectedTextAsync()
    {
        if (_vm == null)
            return false;

        var panel = _vm.IsPaginatedMode ? PaginatedBlocksPanel : ScrollBlocksPanel;
        var parts = new List<string>();

        foreach (var visual in panel.GetVisualDescendants())
        {
            if (visual is JustifiedParagraphControl justified && justified.HasSelection)
            {
                parts.Add(justified.SelectedText!);
                // Continue ensures each control contributes its selection at most once.
                continue;
            }
            if (visual is SelectableTextBlock tb && !string.IsNullOrEmpty(tb.SelectedText))
            {
                parts.Add(tb.SelectedText!);
                continue;
            }
        }

        if (parts.Count == 0)
            return false;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
            return false;

        await clipboard.SetTextAsync(string.Join(System.Environment.NewLine + System.Environment.NewLine, parts));
        return true;
    }

    /// <summary>
    /// Merges consecutive ordinary blocks into one SelectableTextBlock so a selection can span
    /// paragraphs. Quotes, dividers and images first flush the pending group, which keeps document
    /// order. With justification on, every block counts as special and gets its own control. With
    /// it off, blocks [P, P, Image, H1] yield group(P,P), image, group(H1).
    /// </summary>
    private void PopulateBlocksPanel(Panel panel, IReadOnlyList<EpubContentBlock> blocks, EpubReaderViewModel vm, bool forMeasurement)
    {
        var textRunGroup = new List<EpubContentBlock>();

        void FlushTextGroup()
        {
            if (textRunGroup.Count == 0)
                return;

            panel.Children.Add(BuildGroupedSelectableText(textRunGroup, vm));
            textRunGroup.Clear();
        }

        foreach (var block in blocks)
        {
            var isSpecial = vm.JustifyText
                || block.Kind is EpubBlockKind.Quote
                    or EpubBlockKind.Divider
                    or EpubBlockKind.Image;
            if (isSpecial)
            {
                FlushTextGroup();

                Control? ctrl;
                // When measuring, an image becomes an empty Border of the computed height instead
                // of a decoded Image. An unusable image adds nothing, mirroring BuildBlockControl
                // returning null.
                if (block.Kind == EpubBlockKind.Image && forMeasurement)
                {
                    ctrl = TryGetImageSize(vm, block.ImagePath, out var imgSize)
                        ? new Border
                          {
                              Height = ComputeInlineImageHeight(imgSize, vm),
                              Margin = new Thickness(0, 8)
                          }
                        : null;
                }
                else
                {
                    ctrl = BuildBlockControl(block, vm);
                }

                if (ctrl != null)
                    panel.Children.Add(ctrl);
            }
            else
            {
                textRunGroup.Add(block);
            }
        }

        // Blocks left after the last special block are flushed here.
        FlushTextGroup();
    }

    /// <summary>
    /// Returns 0 for no blocks. Otherwise it lays the blocks out off screen at the effective column
    /// width with 12 px spacing, measures with unbounded height, and returns the desired height.
    /// </summary>
    private double MeasurePageHeight(IReadOnlyList<EpubContentBlock> blocks, EpubReaderViewModel vm)
    {
        if (blocks.Count == 0)
            return 0;

        var measureWidth = vm.EffectiveColumnWidth;
        var measurePanel = new StackPanel
        {
            Width = measureWidth,
            Spacing = 12
        };

        PopulateBlocksPanel(measurePanel, blocks, vm, true);
        measurePanel.Measure(new Size(measureWidth, double.PositiveInfinity));
        return measurePanel.DesiredSize.Height;
    }

    private bool TryGetImageSize(EpubReaderViewModel vm, string? imagePath, out Size size)
    {
        size = default;

        if (string.IsNullOrEmpty(imagePath))
            return false;

        // A cache hit, either a size or a recorded failure, answers without reading the resource
        // again.
        if (_imageSizeCache.TryGetValue(imagePath, out var cached))
        {
            if (cached.HasValue)
            {
                size = cached.Value;
                return true;
            }

            return false;
        }

        var resourceData = vm.Book.ReadResourceBytes(imagePath);
        if (resourceData == null || resourceData.Length == 0)
        {
            // Missing or empty data is cached as a failure, so later calls skip the read.
            _imageSizeCache[imagePath] = null;
            return false;
        }

        try
        {
            using var stream = new MemoryStream(resourceData);
            // The bitmap is decoded only to read its size and is disposed right after.
            using var bitmap = new Bitmap(stream);
            size = bitmap.Size;
            // A zero-sized bitmap is cached as a failure and reported as unusable.
            bool usable = size.Width > 0 && size.Height > 0;
            _imageSizeCache[imagePath] = usable ? size : null;
            return usable;
        }
        catch
        {
            // Any decode exception is cached as a failure and reported as unusable.
            _imageSizeCache[imagePath] = null;
            return false;
        }
    }

    /// <summary>
    /// Mirrors the non-full-page Image limits in BuildBlockControl. With column 600 and usable
    /// height 800, the limits are 600 by min(520, 776) = 520. A 1200x900 image scales by min(1,
    /// 0.5, 0.578) = 0.5, giving height 450. A 300x200 image stays at 200, because the scale is
    /// capped at 1 and never enlarges.
    /// </summary>
    private static double ComputeInlineImageHeight(Size imgSize, EpubReaderViewModel vm)
    {
        if (imgSize.Width <= 0 || imgSize.Height <= 0)
            return 1;

        // Keep measurement model 1:1 with rendering model for inline images.
        var maxWidth = Math.Max(100, vm.EffectiveColumnWidth);
        var maxHeight = Math.Min(520, Math.Max(120, vm.UsableViewportHeight - 24));
        var uniformScale = Math.Min(1, Math.Min(maxWidth / imgSize.Width, maxHeight / imgSize.Height));
        // The height is rounded up and kept at least 1 px.
        return Math.Max(1, Math.Ceiling(imgSize.Height * uniformScale));
    }

    /// <summary>
    /// Builds one text block for a group of blocks, separating them with an empty line. Headings
    /// scale the font: at font size 18, Heading2 runs get 18 × 1.32 = 23.76. A bold span overrides
    /// the heading weight, and list items start with a bullet run.
    /// </summary>
    private static SelectableTextBlock BuildGroupedSelectableText(
        IReadOnlyList<EpubContentBlock> group, EpubReaderViewModel vm)
    {
        var tb = new SelectableTextBlock
        {
            FontFamily = vm.ReaderFontFamily,
            FontSize = vm.FontSize,
            LineHeight = vm.FontSize * vm.LineHeight,
            Foreground = vm.PageTextBrush,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = vm.JustifyText ? TextAlignment.Justify : TextAlignment.Left
        };
        // Inlines can be null on a new block, so a collection is created when needed.
        var inlines = tb.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();

        for (int bi = 0; bi < group.Count; bi++)
        {
            var block = group[bi];
            if (bi > 0)
                inlines.Add(new Avalonia.Controls.Documents.Run("\n\n"));

            var fontSizeScale = block.Kind switch
            {
                EpubBlockKind.Heading1 => 1.55,
                EpubBlockKind.Heading2 => 1.32,
                EpubBlockKind.Heading3 => 1.15,
                _ => 1.0
            };
            var baseWeight = block.Kind switch
            {
                EpubBlockKind.Heading1 or EpubBlockKind.Heading2 => FontWeight.Bold,
                EpubBlockKind.Heading3 => FontWeight.SemiBold,
                _ => FontWeight.Normal
            };

            if (block.Kind == EpubBlockKind.ListItem)
            {
                var listRun = new Avalonia.Controls.Documents.Run("• ");
                listRun.FontSize = vm.FontSize * fontSizeScale;
                listRun.FontWeight = baseWeight;
                inlines.Add(listRun);
            }

            foreach (var span in block.Inlines)
            {
                var run = new Avalonia.Controls.Documents.Run(span.Text);
                run.FontSize = vm.FontSize * fontSizeScale;
                run.FontWeight = span.Bold ? FontWeight.Bold : baseWeight;
                if (span.Italic) run.FontStyle = FontStyle.Italic;
                if (span.Underline) run.TextDecorations = TextDecorations.Underline;
                if (span.Code) run.FontFamily = EpubFontService.MonoFallback;
                inlines.Add(run);
            }
        }

        return tb;
    }

    /// <summary>
    /// Returns null for an image block without a path, without data, or with undecodable data, so
    /// the block is skipped. Every text kind routes through CreateTextBlock with its own size,
    /// weight and margins.
    /// </summary>
    private Control? BuildBlockControl(EpubContentBlock block, EpubReaderViewModel vm)
    {
        switch (block.Kind)
        {
            case EpubBlockKind.Divider:
                return new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 10),
                    Background = vm.PageMutedBrush,
                    Opacity = 0.35
                };
            case EpubBlockKind.Image:
                if (string.IsNullOrEmpty(block.ImagePath))
                {
                    return null;
                }

                // Bytes are read again here because the cache holds only sizes.
                var resourceData = vm.Book.ReadResourceBytes(block.ImagePath);
                if (resourceData == null || resourceData.Length == 0)
                {
                    return null;
                }

                try
                {
                    using var stream = new System.IO.MemoryStream(resourceData);
                    // The bitmap stays outside a using block because it remains the Image source
                    // after this method returns. Only the stream is disposed.
                    var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                    // Records the size only if no entry exists, so an earlier entry, including a
                    // recorded failure, is left unchanged.
                    if (!_imageSizeCache.ContainsKey(block.ImagePath))
                        _imageSizeCache[block.ImagePath] = bitmap.Size;

                    var full = vm.IsFullPageFirstImage;
                    var maxW = Math.Max(100, vm.EffectiveColumnWidth);
                    // Same limits as ComputeInlineImageHeight, which keeps measured and rendered
                    // heights equal.
                    var maxH = Math.Min(520, Math.Max(120, vm.UsableViewportHeight - 24));

                    var wrapper = new Border
                    {
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalAlignment = full
                            ? Avalonia.Layout.VerticalAlignment.Center
                            : Avalonia.Layout.VerticalAlignment.Top,
                        Margin = full ? new Thickness(0) : new Thickness(0, 8, 0, 8),
                        CornerRadius = new Avalonia.CornerRadius(4),
                        ClipToBounds = true
                    };

                    Image image;
                    if (!full)
                    {
                        image = new Image
                        {
                            Source = bitmap,
                            MaxWidth = maxW,
                            MaxHeight = maxH,
                            Stretch = Avalonia.Media.Stretch.Uniform,
                            StretchDirection = Avalonia.Media.StretchDirection.DownOnly
                        };
                    }
                    else
                    {
                        // Full-page first image: height-fill the viewport, scaling the
                        // width proportionally rather than capping it to column width
                        // (which would leave empty space above and below the image).
                        image = new Image
                        {
                            Source = bitmap,
                            Height = vm.UsableViewportHeight,
                            MaxWidth = vm.UsableViewportWidth,
                            Stretch = Avalonia.Media.Stretch.Uniform
                        };
                    }

                    wrapper.Child = image;
                    return wrapper;
                }
                catch
                {
                    return null;
                }
            case EpubBlockKind.Quote:
                var quoteTextBlock = CreateTextBlock(
                    block, vm, vm.FontSize * 0.96, FontWeight.Normal, new Thickness(0),
                    widthOverride: Math.Max(100, vm.EffectiveColumnWidth - 31));
                return new Border
                {
                    Padding = new Thickness(14, 10),
                    Background = vm.PageQuoteBgBrush,
                    BorderBrush = vm.PageMutedBrush,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new Avalonia.CornerRadius(0, 6, 6, 0),
                    Child = quoteTextBlock
                };
            case EpubBlockKind.ListItem:
                return CreateTextBlock(
                    block,
                    vm,
                    vm.FontSize,
                    FontWeight.Normal,
                    new Thickness(18, 2, 0, 2),
                    "• ");
            case EpubBlockKind.Heading1:
                return CreateTextBlock(
                    block,
                    vm,
                    vm.FontSize * 1.55,
                    FontWeight.Bold,
                    new Thickness(0, 10, 0, 4),
                    forceLeftAlign: true);
            case EpubBlockKind.Heading2:
                return CreateTextBlock(
                    block,
                    vm,
                    vm.FontSize * 1.32,
                    FontWeight.Bold,
                    new Thickness(0, 8, 0, 3),
                    forceLeftAlign: true);
            case EpubBlockKind.Heading3:
                return CreateTextBlock(
                    block,
                    vm,
                    vm.FontSize * 1.15,
                    FontWeight.SemiBold,
                    new Thickness(0, 6, 0, 2),
                    forceLeftAlign: true);
            default:
                return CreateTextBlock(block, vm, vm.FontSize, FontWeight.Normal, new Thickness(0, 0, 0, 2));
        }
    }

    /// <summary>
    /// Text width is the column width minus the horizontal margins, at least 100; a list item with
    /// left margin 18 in a 600 column gets 582. Headings and all blocks when justification is off
    /// become left-aligned SelectableTextBlocks; other blocks become JustifiedParagraphControls.
    /// </summary>
    private static Control CreateTextBlock(
        EpubContentBlock block,
        EpubReaderViewModel vm,
        double fontSize,
        FontWeight baseWeight,
        Thickness margin,
        string? prefix = null,
        bool forceLeftAlign = false,
        double? widthOverride = null)
    {
        var textWidth = widthOverride ?? Math.Max(100, vm.EffectiveColumnWidth - margin.Left - margin.Right);

        // Left-aligned fallback: headings and any block while justification is off.
        if (forceLeftAlign || !vm.JustifyText)
        {
            return BuildSingleSelectableText(
                block.Inlines, vm, fontSize, baseWeight, margin, TextAlignment.Left, textWidth, prefix);
        }

        // When justify is on, use the Canvas-based renderer for word-level justification.
        return new JustifiedParagraphControl(
            block.Inlines,
            vm.ReaderFontFamily,
            fontSize,
            fontSize * vm.LineHeight,
            baseWeight,
            vm.PageTextBrush,
            textWidth,
            margin,
            prefix,
            block.ContinuesOnNextPage);
    }

    /// <summary>
    /// Builds a text block with an explicit width. Its base weight applies to every run, and only
    /// bold spans override it. An optional prefix run, such as a bullet, comes first.
    /// </summary>
    private static SelectableTextBlock BuildSingleSelectableText(
        IReadOnlyList<EpubInlineSpan> spans,
        EpubReaderViewModel vm,
        double fontSize,
        FontWeight baseWeight,
        Thickness margin,
        TextAlignment alignment,
        double width,
        string? prefix = null)
    {
        var textBlock = new SelectableTextBlock
        {
            FontFamily = vm.ReaderFontFamily,
            FontSize = fontSize,
            LineHeight = fontSize * vm.LineHeight,
            FontWeight = baseWeight,
            Foreground = vm.PageTextBrush,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = alignment,
            Width = width,
            Margin = margin
        };
        // As in the grouped builder, a missing Inlines collection is created before runs are
        // added.
        var inlines = textBlock.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();

        if (!string.IsNullOrEmpty(prefix))
        {
            inlines.Add(new Avalonia.Controls.Documents.Run(prefix));
        }

        foreach (var span in spans)
        {
            var run = new Avalonia.Controls.Documents.Run(span.Text);
            if (span.Bold)
                run.FontWeight = FontWeight.Bold;
            if (span.Italic)
                run.FontStyle = FontStyle.Italic;
            if (span.Underline)
                run.TextDecorations = TextDecorations.Underline;
            if (span.Code)
                run.FontFamily = EpubFontService.MonoFallback;
            inlines.Add(run);
        }

        return textBlock;
    }

    /// <summary>
    /// Show or hide the top toolbar and bottom bar through opacity and hit-testing,
    /// without relaying out the reader content.
    /// </summary>
    private void UpdateFullscreenBarsOverlay()
    {
        if (_vm == null)
            return;

        // Always stop any running auto-hide timers when the bars panel becomes visible programmatically
        _topHideTimer.Stop();
        _bottomHideTimer.Stop();

        // Both bars always follow ShowBars together. The pointer handlers below only act while
        // ShowBars is false.
        if (_vm.ShowBars)
        {
            TopToolbar.Opacity = 1;
            TopToolbar.IsHitTestVisible = true;
            BottomBar.Opacity = 1;
            BottomBar.IsHitTestVisible = true;
        }
        else
        {
            TopToolbar.Opacity = 0;
            TopToolbar.IsHitTestVisible = false;
            BottomBar.Opacity = 0;
            BottomBar.IsHitTestVisible = false;
        }
    }

    /// <summary>Show bars when the cursor reaches a screen edge; hide them after a short idle
    /// delay when the cursor leaves the edge zone (only while the bars are not shown permanently).</summary>
    private void OnRootPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_vm == null || _vm.ShowBars)
            return;

        var pos = e.GetPosition(RootGrid);
        var gridHeight = RootGrid.Bounds.Height;
        if (gridHeight <= 0)
            return;

        // Once a bar is shown, its zone grows to cover the bar plus 6 px, so the bar stays up
        // while the pointer is over it. Example: grid height 800 and toolbar height 40 give a top
        // zone of y ≤ 16 while hidden and y ≤ 46 while shown.
        var inTopZone = pos.Y <= EdgeRevealZonePx ||
                        (TopToolbar.IsHitTestVisible && pos.Y <= TopToolbar.Bounds.Height + 6);
        // Example: grid height 800 and bottom bar height 50 give y ≥ 784 while hidden and y ≥ 744
        // while shown.
        var inBottomZone = pos.Y >= gridHeight - EdgeRevealZonePx ||
                           (BottomBar.IsHitTestVisible && pos.Y >= gridHeight - BottomBar.Bounds.Height - 6);

        if (inTopZone)
        {
            _topHideTimer.Stop();
            TopToolbar.Opacity = 1;
            TopToolbar.IsHitTestVisible = true;
        }
        else if (TopToolbar.IsHitTestVisible && !_topHideTimer.IsEnabled)
        {
            _topHideTimer.Start();
        }

        if (inBottomZone)
        {
            _bottomHideTimer.Stop();
            BottomBar.Opacity = 1;
            BottomBar.IsHitTestVisible = true;
        }
        else if (BottomBar.IsHitTestVisible && !_bottomHideTimer.IsEnabled)
        {
            _bottomHideTimer.Start();
        }
    }

    /// <summary>When the cursor leaves the reader entirely, hide the edge bars after a short delay
    /// (only while the bars are not shown permanently).</summary>
    private void OnRootPointerExited(object? sender, PointerEventArgs e)
    {
        if (_vm == null || _vm.ShowBars)
            return;

        // Only bars currently shown get a hide timer.
        if (TopToolbar.IsHitTestVisible && !_topHideTimer.IsEnabled)
            _topHideTimer.Start();

        if (BottomBar.IsHitTestVisible && !_bottomHideTimer.IsEnabled)
            _bottomHideTimer.Start();
    }

    /// <summary>
    /// The timer is stopped first so each start produces one tick. ShowBars is rechecked because it
    /// may have been set during the delay.
    /// </summary>
    private void OnHideTimerTick(bool isTop)
    {
        var timer = isTop ? _topHideTimer : _bottomHideTimer;
        timer.Stop();

        if (_vm == null || _vm.ShowBars)
            return;

        // Don't hide the top toolbar while options are open.
        if (isTop && _vm.IsOptionsOpen)
            return;

        // The cast gives both branches of the conditional a common type.
        var target = isTop ? TopToolbar : (Control)BottomBar;
        target.Opacity = 0;
        target.IsHitTestVisible = false;
    }
}
