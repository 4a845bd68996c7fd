using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SolnoLix.ViewModels;

namespace SolnoLix.Views;

/// <summary>
/// The comic reader. One view serves every tab: it re-attaches to whichever ReaderViewModel becomes
/// its DataContext.
/// </summary>
public partial class ReaderView : UserControl
{
    /// <summary>When set, Populate hands the view to it instead of loading the XAML itself.</summary>
    public static Action<ReaderView>? XamlLoadCallback { get; set; }

    private ReaderViewModel? _vm;
    private bool _scrubbing;
    private bool _gripDragging;
    private double _gripStartX;
    private double _gripStartWidth;
    private int _gripStartColumns;
    /// <summary>The page the webtoon list shows at its top, so scrolling to it is not repeated.</summary>
    private int _webtoonTopIndex = -1;
    /// <summary>
    /// The page that ScrollWebtoonTo went to is held at the top of the list while the pages around it
    /// load and change size, until the user scrolls the list.
    /// </summary>
    private bool _webtoonHeld;

    public ReaderView()
    {
        Populate(this);
        InitializeComponent(loadXaml: false);
        var scope = new RootScope(this);
        ChaptersList.ItemTemplate = new FuncDataTemplate<ChapterItemViewModel>((_, _) => (Control)ViewBuilders.BuildToolbarButton(scope)!);
        ThumbsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)ViewBuilders.BuildWrapPanel(scope));
        ThumbsList.ItemTemplate = new FuncDataTemplate<ThumbnailItemViewModel>((_, _) => (Control)ViewBuilders.BuildThumbCard(scope)!);
        WebtoonList.ItemTemplate = new FuncDataTemplate<WebtoonPageViewModel>((_, _) => (Control)ViewBuilders.BuildWebtoonPage(scope)!);
        // Posted, as the scroll viewer's extent is updated only after this layout pass.
        WebtoonList.SizeChanged += (_, _) => Dispatcher.UIThread.Post(KeepWebtoonTop, DispatcherPriority.Loaded);
        // The user scrolls the list with the wheel, the scroll bar, touch or keys; each ends the hold.
        WebtoonScroll.AddHandler(PointerWheelChangedEvent, ReleaseWebtoonTop, RoutingStrategies.Tunnel);
        WebtoonScroll.AddHandler(PointerPressedEvent, ReleaseWebtoonTop, RoutingStrategies.Tunnel);
        WebtoonScroll.AddHandler(KeyDownEvent, ReleaseWebtoonTop, RoutingStrategies.Tunnel);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm != null) _vm.PropertyChanged -= OnViewModelChanged;
        _vm = DataContext as ReaderViewModel;
        if (_vm != null) _vm.PropertyChanged += OnViewModelChanged;
        TryCancelProgressScrub();
        _webtoonTopIndex = -1;
        _webtoonHeld = false;
        if (_vm is { IsWebtoonMode: true }) ScrollWebtoonTo(_vm.CurrentIndex);
    }

    /// <summary>
    /// A new page starts at its top-left. In webtoon mode every jump that did not come from scrolling
    /// the list (thumbnails, chapters, the progress bar, the page box, Home/End) scrolls it there.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm == null) return;
        if (e.PropertyName == nameof(ReaderViewModel.CurrentIndex))
        {
            PageScroll.Offset = default;
            if (_vm.IsWebtoonMode && _vm.CurrentIndex != _webtoonTopIndex)
                ScrollWebtoonTo(_vm.CurrentIndex);
        }
        else if (e.PropertyName == nameof(ReaderViewModel.IsWebtoonMode) && _vm.IsWebtoonMode)
        {
            ScrollWebtoonTo(_vm.CurrentIndex);
        }
    }

    private void ScrollWebtoonTo(int index)
    {
        _webtoonTopIndex = index;
        _webtoonHeld = true;
        // Posted so the list has its containers and layout first.
        Dispatcher.UIThread.Post(KeepWebtoonTop, DispatcherPriority.Loaded);
    }

    private void KeepWebtoonTop()
    {
        if (!_webtoonHeld || WebtoonList.ContainerFromIndex(_webtoonTopIndex) is not Control page) return;
        WebtoonScroll.Offset = new Vector(0, page.TranslatePoint(default, WebtoonList)?.Y ?? 0);
    }

    private void ReleaseWebtoonTop(object? sender, RoutedEventArgs e) => _webtoonHeld = false;

    private static bool InView(Control control, Rect viewport) =>
        viewport.Width > 0 && viewport.Bottom > 0 && viewport.Y < control.Bounds.Height;

    private void ChapterBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: ChapterItemViewModel chapter })
            _vm?.GoToPage(chapter.FirstIndex);
    }

    private void Thumb_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: ThumbnailItemViewModel thumb } && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _vm?.GoToPage(thumb.Index);
            e.Handled = true;
        }
    }

    private void Thumb_ViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        if (sender is Control { DataContext: ThumbnailItemViewModel thumb } card && InView(card, e.EffectiveViewport))
            thumb.EnsureLoaded();
    }

    /// <summary>
    /// Loads the pages from the one in view onwards; once the user scrolls, the page under the top
    /// edge of the list becomes the current page.
    /// </summary>
    private void WebtoonPage_ViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        if (_vm is not { IsWebtoonMode: true } vm || sender is not Control { DataContext: WebtoonPageViewModel page } control)
            return;
        var viewport = e.EffectiveViewport;
        if (!InView(control, viewport)) return;
        vm.EnsureWebtoonRangeLoaded(page.Index);
        if (_webtoonHeld) return;
        if (viewport.Y >= 0 && page.Index != vm.CurrentIndex)
        {
            _webtoonTopIndex = page.Index;
            vm.GoToPage(page.Index);
        }
    }

    /// <summary>Cancels a drag on the progress bar; true when one was under way.</summary>
    public bool TryCancelProgressScrub()
    {
        if (!_scrubbing) return false;
        _scrubbing = false;
        ProgressPreview.IsVisible = false;
        return true;
    }

    private double RatioAt(PointerEventArgs e) =>
        ProgressTrack.Bounds.Width > 0 ? Math.Clamp(e.GetPosition(ProgressTrack).X / ProgressTrack.Bounds.Width, 0, 1) : 0;

    private void Progress_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is not { TotalPages: > 1 } || !e.GetCurrentPoint(ProgressTrack).Properties.IsLeftButtonPressed) return;
        _scrubbing = true;
        e.Pointer.Capture(ProgressTrack);
        ShowProgressPreview(e);
        e.Handled = true;
    }

    private void Progress_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_scrubbing) ShowProgressPreview(e);
    }

    private void Progress_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!TryCancelProgressScrub()) return;
        e.Pointer.Capture(null);
        _vm?.SetProgressRatio(RatioAt(e));
    }

    private void Progress_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => TryCancelProgressScrub();

    /// <summary>Shows the page, and its chapter where there are several, that a release would open.</summary>
    private void ShowProgressPreview(PointerEventArgs e)
    {
        if (_vm == null) return;
        var page = (int)Math.Round(RatioAt(e) * (_vm.TotalPages - 1));
        var chapter = _vm.GetChapterNameForPage(page);
        ProgressPreviewText.Text = $"{page + 1} / {_vm.TotalPages}" + (chapter == null ? "" : " · " + chapter);
        var track = ProgressTrack.TranslatePoint(default, this) ?? default;
        Canvas.SetLeft(ProgressPreview, Math.Max(0, e.GetPosition(this).X - ProgressPreview.Bounds.Width / 2));
        Canvas.SetTop(ProgressPreview, track.Y - 34);
        ProgressPreview.IsVisible = true;
    }

    private void ThumbGrip_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null || !e.GetCurrentPoint(ThumbGrip).Properties.IsLeftButtonPressed) return;
        _gripDragging = true;
        _gripStartX = e.GetPosition(this).X;
        _gripStartWidth = _vm.ThumbPanelWidth;
        _gripStartColumns = _vm.ThumbColumns;
        e.Pointer.Capture(ThumbGrip);
        e.Handled = true;
    }

    private void ThumbGrip_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_gripDragging) _vm?.PreviewThumbResize(_gripStartWidth + e.GetPosition(this).X - _gripStartX);
    }

    private void ThumbGrip_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_gripDragging) return;
        _gripDragging = false;
        e.Pointer.Capture(null);
        var delta = e.GetPosition(this).X - _gripStartX;
        _vm?.CommitThumbResize(_gripStartWidth + delta, _gripStartColumns, delta);
    }

    private void Page_PointerMoved(object? sender, PointerEventArgs e) => PageControl.MagnifierCenter = e.GetPosition(PageControl);

    /// <summary>A click on the page takes the keys back from the panels' inputs.</summary>
    private void Page_PointerPressed(object? sender, PointerPressedEventArgs e) => Focus();

    private void Page_PointerExited(object? sender, PointerEventArgs e) => PageControl.MagnifierCenter = null;

    private void PageBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _vm == null) return;
        _vm.JumpToPageText(PageBox.Text ?? "");
        // Focus leaves the box so the arrow keys turn pages again.
        Focus();
        e.Handled = true;
    }

    /// <summary>The scope the ViewBuilders read the view from.</summary>
    private sealed class RootScope(ReaderView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}

/// <summary>
/// The property accessors of the ViewBuilders' compiled bindings, each named as the view-model
/// property it reads.
/// </summary>
internal static class ReaderBindingProperties
{
    private static IPropertyInfo Info<T>(string name, Type type, Func<T, object?> get) =>
        new ClrPropertyInfo(name, o => get((T)o), null, type);

    private static readonly IPropertyInfo ChapterIsActive = Info<ChapterItemViewModel>(nameof(ChapterItemViewModel.IsActive), typeof(bool), c => c.IsActive);
    private static readonly IPropertyInfo ChapterDisplayName = Info<ChapterItemViewModel>(nameof(ChapterItemViewModel.DisplayName), typeof(string), c => c.DisplayName);
    private static readonly IPropertyInfo ThumbnailIsActive = Info<ThumbnailItemViewModel>(nameof(ThumbnailItemViewModel.IsActive), typeof(bool), t => t.IsActive);
    private static readonly IPropertyInfo ThumbnailBitmap = Info<ThumbnailItemViewModel>(nameof(ThumbnailItemViewModel.ThumbnailBitmap), typeof(Avalonia.Media.Imaging.Bitmap), t => t.ThumbnailBitmap);
    private static readonly IPropertyInfo ThumbnailDisplayNumber = Info<ThumbnailItemViewModel>(nameof(ThumbnailItemViewModel.DisplayNumber), typeof(int), t => t.DisplayNumber);
    private static readonly IPropertyInfo ThumbWidth = Info<ReaderViewModel>(nameof(ReaderViewModel.ThumbWidth), typeof(int), r => r.ThumbWidth);
    private static readonly IPropertyInfo ThumbHeight = Info<ReaderViewModel>(nameof(ReaderViewModel.ThumbHeight), typeof(int), r => r.ThumbHeight);
    private static readonly IPropertyInfo PageBitmap = Info<WebtoonPageViewModel>(nameof(WebtoonPageViewModel.PageBitmap), typeof(Avalonia.Media.Imaging.Bitmap), p => p.PageBitmap);

    public static IPropertyInfo ChapterIsActiveInfo() => ChapterIsActive;
    public static IPropertyInfo ChapterDisplayNameInfo() => ChapterDisplayName;
    public static IPropertyInfo ThumbnailIsActiveInfo() => ThumbnailIsActive;
    public static IPropertyInfo ThumbnailBitmapInfo() => ThumbnailBitmap;
    public static IPropertyInfo ThumbnailDisplayNumberInfo() => ThumbnailDisplayNumber;
    public static IPropertyInfo ThumbWidthInfo() => ThumbWidth;
    public static IPropertyInfo ThumbHeightInfo() => ThumbHeight;
    public static IPropertyInfo PageBitmapInfo() => PageBitmap;
}
