using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolnoLix.Controls;
using SolnoLix.Services.Epub;
using SolnoLix.ViewModels;

namespace SolnoLix.Views;

public partial class EpubReaderView : UserControl
{
    public EpubReaderView()
    {
        InitializeComponent();
        // The bars in fullscreen hide a moment after the pointer leaves their edge.
        _topHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _topHideTimer.Tick += TopHideTimer_Tick;
        _bottomHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _bottomHideTimer.Tick += BottomHideTimer_Tick;
        DataContextChanged += OnDataContextChanged;
        // SelectableTextBlock and JustifiedParagraphControl handle the press, so the tap zones
        // listen to handled events too.
        PaginatedArea.AddHandler(PointerPressedEvent, PaginatedArea_PointerPressed, handledEventsToo: true);
        PaginatedArea.AddHandler(PointerReleasedEvent, PaginatedArea_PointerReleased, handledEventsToo: true);
        PaginatedArea.AddHandler(PointerWheelChangedEvent, PaginatedArea_PointerWheelChanged, handledEventsToo: true);
        TocTree.ItemTemplate = new FuncTreeDataTemplate<EpubTocItem>(
            (_, _) => (Control)TextBlockBuilders.BuildStyledTextBlock(null!), item => item.Children);
        FontCombo.ItemTemplate = new FuncDataTemplate<EpubFontChoice>((_, _) => (Control)TextBlockBuilders.BuildPlainTextBlock(null!));
    }

    private void TopHideTimer_Tick(object? sender, EventArgs e)
    {
        OnHideTimerTick(true);
    }

    private void BottomHideTimer_Tick(object? sender, EventArgs e)
    {
        OnHideTimerTick(false);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachVm(DataContext as EpubReaderViewModel);
    }

    private void OnViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (_vm == null) return;
        _vm.UpdateViewportSize(e.NewSize.Width, e.NewSize.Height);
        // No scroll mode o relayout de páginas spreads pode ter mudado — atualizar os blocos.
        if (_vm.IsScrollMode)
        {
            // In scroll mode only these two settings trigger a block re-render on resize.
            if (_vm.JustifyText || _vm.IsFullPageFirstImage) RenderBlocks();
        }
    }

    // Click em qualquer área foca o ReadingHost para que o KeyDown continue registrado.
    private void OnReadingHostPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (args.Source is Visual source)
        {
            // Estes controles precisam receber o pointer pressionado para conseguirem
            // selecionar texto. Se roubarmos o foco aqui, a primeira seleção
            // do drag fica sem efeito — exigindo um click extra para focar e depois repetir
            // a seleção.
            if (source is SelectableTextBlock ||
                source.FindAncestorOfType<SelectableTextBlock>() != null ||
                source is JustifiedParagraphControl ||
                source.FindAncestorOfType<JustifiedParagraphControl>() != null)
            {
                return;
            }
        }
        ReadingHost.Focus();
    }

    private void FocusReadingHost()
    {
        ReadingHost.Focus();
    }

    // -------- Toolbar buttons --------

    private void TocTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_vm == null) return;
        if (TocTree.SelectedItem is EpubTocItem it)
        {
            _vm.GoToTocItem(it);
        }
    }

    // -------- TOC splitter (drag) --------

    private void TocSplitter_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _isResizingToc = true;
        _resizeStartPos = e.GetPosition(this);
        _resizeStartWidth = _vm.TocWidth;
        // Capture keeps move and release events coming while the pointer leaves the thin splitter.
        e.Pointer.Capture(sender as IInputElement);
        e.Handled = true;
    }

    private void TocSplitter_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isResizingToc || _vm == null) return;
        var pos = e.GetPosition(this);
        // Delta is measured from the press, not the last move, so starting at 280 and moving 40 px
        // right gives 320.
        double delta = pos.X - _resizeStartPos.X;
        // While dragging, the width is not persisted; only the release saves it.
        _vm.SetTocWidth(_resizeStartWidth + delta, persist: false);
    }

    private void TocSplitter_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release without a matching press on the splitter does nothing.
        if (!_isResizingToc || _vm == null) return;
        _isResizingToc = false;
        e.Pointer.Capture(null);
        var pos = e.GetPosition(this);
        double delta = pos.X - _resizeStartPos.X;
        _vm.SetTocWidth(_resizeStartWidth + delta, persist: true);
    }

    // -------- Paginated page tap zones --------

    // Tap discriminator: registra a posição do press; só trata como clique de virada
    // se o release ocorre praticamente no mesmo lugar (<6 px de delta) E o SelectableTextBlock
    // não tem mais nada selecionado. Sem isso, qualquer drag sobre o texto virava página.
    private void PaginatedArea_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm == null || !_vm.IsPaginatedMode) return;
        var pt = e.GetCurrentPoint(ReadingHost);
        if (!pt.Properties.IsLeftButtonPressed) return;
        _paginatedPressPos = pt.Position;
    }

    private void PaginatedArea_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The stored press is cleared on every path, so a stale press can never turn a later
        // unrelated release into a page turn.
        if (_paginatedPressPos is not { } pressPos || _vm is not { IsPaginatedMode: true })
        {
            _paginatedPressPos = null;
            return;
        }
        _paginatedPressPos = null;

        // A release of any button other than left is ignored even when a left press was recorded
        // earlier.
        if (e.InitialPressMouseButton != MouseButton.Left) return;

        var release = e.GetPosition(ReadingHost);
        var dx = release.X - pressPos.X;
        var dy = release.Y - pressPos.Y;
        if (double.Hypot(dx, dy) >= 6.0) return; // foi um drag, não clique.

        // Se o user soltou com algo selecionado em qualquer SelectableTextBlock da página,
        // a intenção é copiar — não virar página. Skip silencioso.
        if (PaginatedBlocksPanel.GetVisualDescendants()
                .OfType<SelectableTextBlock>()
                .Any(tb => !string.IsNullOrEmpty(tb.SelectedText))) return;
        if (PaginatedBlocksPanel.GetVisualDescendants()
                .OfType<JustifiedParagraphControl>()
                .Any(j => j.HasSelection)) return;

        // Taps in the left 35% of the host go back and the rest go forward, so a 1000 px wide host
        // turns back only for x < 350.
        double halfX = ReadingHost.Bounds.Width * 0.35;
        if (release.X < halfX) _vm.PrevStep(); else _vm.NextStep();
    }

    private void PaginatedArea_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (_vm == null || !_vm.IsPaginatedMode) return;
        // Wheel-down (Delta.Y negativo) avança; wheel-up (Delta.Y positivo) volta.
        if (e.Delta.Y < 0) _vm.NextStep();
        else if (e.Delta.Y > 0) _vm.PrevStep();
        // The wheel is consumed even when Delta.Y is zero, so nothing underneath scrolls in
        // paginated mode.
        e.Handled = true;
    }

    // -------- Progresso (scrubber clicável na barra inferior) --------

    private void ProgressTrack_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A zero-width track would divide by zero below.
        if (_vm == null || ProgressTrack.Bounds.Width <= 0) return;
        var pt = e.GetCurrentPoint(ProgressTrack);
        if (!pt.Properties.IsLeftButtonPressed) return;
        var pos = e.GetPosition(ProgressTrack);
        // Clamping keeps edge pixels in 0..1; x = 150 on a 600 px track gives 0.25.
        double ratio = Math.Clamp(pos.X / ProgressTrack.Bounds.Width, 0, 1);
        _vm.SetProgressRatio(ratio);
        e.Handled = true;
    }

    // -------- Manual backdrop (closes panel) --------

    private void OptionsBackdrop_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm != null) _vm.IsOptionsOpen = false;
        // Focus goes back to the reading host so keys keep working after the panel closes.
        ReadingHost.Focus();
        e.Handled = true;
    }

    private void NightBtn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Outside a MainWindow the toggle does nothing.
        if (this.FindAncestorOfType<MainWindow>()?.DataContext is MainWindowViewModel main)
        {
            main.ToggleNightFilterCommand.Execute(null);
        }
    }
}
