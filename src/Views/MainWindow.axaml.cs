/*
 * Main window shell: restores saved size and position, gives the view model Avalonia file, folder
 * and save pickers as delegates, and turns view-model requests into window state changes. The
 * constructor loads the XAML, applies the saved geometry and then wires events; on closing, the
 * geometry is written back into the same AppSettings object before the view model's shutdown save
 * runs. Keyboard input is layered: Ctrl shortcuts first, then the adjacent-comic dialog takes
 * every key, then a focused TextBox keeps plain keys, and finally single keys go to the image
 * reader or the EPUB reader of the active tab. _preFullscreenState links the fullscreen and
 * maximize toggles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolnoLix.Models;
using SolnoLix.Services.Sources;
using SolnoLix.ViewModels;
using System;
using System.Threading.Tasks;

namespace SolnoLix.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _vm;
        private readonly AppSettings _settings;
        /// <summary>
        /// State to return to when leaving fullscreen; ToggleFullscreen only ever records Normal or
        /// Maximized here.
        /// </summary>
        private WindowState _preFullscreenState = WindowState.Normal;

        /// <summary>
        /// Only loads the XAML; no view model, settings or event wiring is attached by this
        /// constructor.
        /// </summary>
        public MainWindow() => InitializeComponent();

        public MainWindow(MainWindowViewModel vm, AppSettings settings)
        {
            InitializeComponent();
            _vm = vm;
            _settings = settings;
            DataContext = vm;
            // Saved sizes are raised to a 900x600 minimum, so a stored width of 700 opens at 900.
            Width = Math.Max(900, settings.WindowWidth);
            Height = Math.Max(600, settings.WindowHeight);
            // Position is restored only when both coordinates were saved, and the startup location
            // is switched to manual so the saved Position is the one used.
            if (settings.WindowX.HasValue && settings.WindowY.HasValue)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = new PixelPoint(settings.WindowX.Value, settings.WindowY.Value);
            }
            // Maximizing after setting Width and Height keeps those values as the normal-state
            // size to restore to.
            if (settings.WindowMaximized)
                WindowState = WindowState.Maximized;
            // Runs after _vm and _settings are assigned because every handler wired here reads
            // them.
            WireWindowEvents();
        }

        private void WireWindowEvents()
        {
            // The view model awaits these delegates; each returns a local path, or null when the
            // picker is cancelled or the item has no local path.
            _vm.RequestOpenFilePathAsync = PickComicFileAsync;
            _vm.RequestOpenFolderPathAsync = PickComicFolderAsync;
            // The ! only silences a nullability mismatch between this method group and the
            // property's delegate type.
            _vm.ExportVm.RequestSaveFilePathAsync = PickSaveCbzFileAsync!;
            _vm.MinimizeRequested += () => WindowState = WindowState.Minimized;
            _vm.MaximizeRestoreRequested += ToggleMaximizeRestore;
            _vm.CloseWindowRequested += () => Close();
            _vm.FullscreenToggleRequested += ToggleFullscreen;
            // Size and position are stored only in the Normal state, so maximized or fullscreen
            // bounds never overwrite the restore geometry; the maximized flag is always written,
            // and the shutdown save runs after both.
            Closing += (_, _) =>
            {
                if (WindowState == WindowState.Normal)
                {
                    _settings.WindowWidth = Width;
                    _settings.WindowHeight = Height;
                    _settings.WindowX = Position.X;
                    _settings.WindowY = Position.Y;
                }
                _settings.WindowMaximized = WindowState == WindowState.Maximized;
                _vm.SaveAllOnShutdown();
            };

            // The magnifier stays on while Z is held (see OnKeyDown and OnKeyUp); once the window
            // loses focus the Z key-up may not arrive here, so it is switched off on deactivation.
            Deactivated += (_, _) =>
            {
                if (_vm.ActiveTab?.Reader is { } reader)
                    reader.MagnifierActive = false;
            };

            // Registered on the window itself so drag events routed from any child control reach
            // these handlers.
            AddHandler(DragDrop.DragOverEvent, OnDragOver);
            AddHandler(DragDrop.DropEvent, OnDrop);

            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainWindowViewModel.IsAdjacentComicDialogOpen))
                {
                    // Focus is posted to the UI thread at Input priority instead of set inside the
                    // property-changed callback, so it runs after the notification has been
                    // processed.
                    if (_vm.IsAdjacentComicDialogOpen)
                        Dispatcher.UIThread.Post(() => AdjacentContinueBtn.Focus(NavigationMethod.Unspecified), DispatcherPriority.Input);
                }
            };
        }

        /// <summary>
        /// Coming from fullscreen, the pre-fullscreen state is restored first and then toggled: a
        /// window that was Normal before fullscreen ends Maximized, one that was Maximized ends
        /// Normal.
        /// </summary>
        private void ToggleMaximizeRestore()
        {
            if (WindowState == WindowState.FullScreen)
            {
                WindowState = _preFullscreenState;
                _vm.OnWindowFullscreenChanged(false);
            }

            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// Entering fullscreen saves the current state as Maximized or Normal; leaving restores it
        /// and tells the view model in both directions.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (WindowState == WindowState.FullScreen)
            {
                WindowState = _preFullscreenState;
                _vm.OnWindowFullscreenChanged(false);
            }
            else
            {
                _preFullscreenState = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
                WindowState = WindowState.FullScreen;
                _vm.OnWindowFullscreenChanged(true);
            }
        }

        /// <summary>
        /// Single-file open picker with the comic filter first and an "all files" choice as
        /// fallback; only the first selection is used.
        /// </summary>
        private async Task<string?> PickComicFileAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = _vm.Loc["file.open"],
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(_vm.Loc["dialog.filterComics"])
                    {
                        Patterns = new[] { "*.cbz", "*.cbr", "*.cb7", "*.cbt", "*.zip", "*.rar", "*.7z", "*.tar", "*.pdf", "*.epub", "*.fb2", "*.fb2.zip", "*.md", "*.markdown", "*.txt" }
                    },
                    FilePickerFileTypes.All
                }
            });
            // TryGetLocalPath can yield null for storage items with no local file path, which
            // callers see the same as a cancel.
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        }

        private async Task<string?> PickComicFolderAsync()
        {
            // Folder picker used for opening a directory as a comic; the first selected folder's
            // local path is returned.
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = _vm.Loc["file.openFolder"],
                AllowMultiple = false
            });
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }

        private async Task<string?> PickSaveCbzFileAsync(string defaultFileName)
        {
            // Save picker limited to CBZ, pre-filled with the name the export view model passes
            // in; a cancelled dialog gives a null file and so a null path.
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = _vm.Loc["toolbar.export"],
                SuggestedFileName = defaultFileName,
                DefaultExtension = "cbz",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Comic Book Archive (CBZ)")
                    {
                        Patterns = new[] { "*.cbz" }
                    }
                }
            });
            return file?.TryGetLocalPath();
        }

        private void Titlebar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts the system move-drag of the custom title bar.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        }

        /// <summary>
        /// Double-tapping the title bar also leaves fullscreen, through the fullscreen branch of
        /// ToggleMaximizeRestore.
        /// </summary>
        private void Titlebar_DoubleTapped(object? sender, TappedEventArgs e) => ToggleMaximizeRestore();

        private void Tab_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The tab strip items are Borders whose DataContext is the tab; only a left-button
            // press selects one.
            if (sender is Border b && b.DataContext is TabViewModel tab)
            {
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    _vm.SelectTab(tab);
            }
        }

        private void TabClose_Click(object? sender, RoutedEventArgs e)
        {
            // The close button's DataContext is its tab; the click is marked handled so ancestors
            // do not also react to it.
            if (sender is Button b && b.DataContext is TabViewModel tab)
            {
                _vm.CloseTab(tab);
                e.Handled = true;
            }
        }

        private void SettingsBackdrop_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Any press on the backdrop behind the settings panel closes it.
            _vm.SettingsVm.Close();
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Only drags that carry files are accepted, and they are shown as a copy.
            if (!e.Data.Contains(DataFormats.Files))
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            e.DragEffects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Dropped items are opened one at a time, each awaited before the next, in the order
        /// given; items without a local path are skipped, as are paths that are neither a supported
        /// comic file nor an existing directory.
        /// </summary>
        private async void OnDrop(object? sender, DragEventArgs e)
        {
            if (!e.Data.Contains(DataFormats.Files))
                return;

            var items = e.Data.GetFiles();
            if (items == null)
                return;

            foreach (var item in items)
            {
                var path = item.TryGetLocalPath();
                if (string.IsNullOrEmpty(path))
                    continue;
                if (!ComicSourceHelpers.IsSupportedComicFile(path) && !System.IO.Directory.Exists(path))
                    continue;
                await _vm.OpenComicAsync(path, true);
            }
        }

        /// <summary>
        /// The base handler runs first; a key already handled by a focused child stops here.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;

            var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            // The Ctrl shortcuts come before the dialog and TextBox checks, so they work even
            // while the dialog is open or text is being typed; extra modifiers such as Shift do
            // not block them.
            if (ctrl && e.Key == Key.O)
            {
                // The returned task is discarded so the key event completes without waiting for
                // the dialog.
                _ = _vm.OpenFileDialogAsync();
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.T)
            {
                _vm.NewTab();
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.W)
            {
                _vm.CloseTab(_vm.ActiveTab);
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.Tab)
            {
                // Ctrl+Tab moves one tab forward and Ctrl+Shift+Tab one tab back.
                _vm.SwitchRelativeTab(shift ? -1 : 1);
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.Right)
            {
                _ = _vm.OpenAdjacentComicAsync(1);
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == Key.Left)
            {
                _ = _vm.OpenAdjacentComicAsync(-1);
                e.Handled = true;
                return;
            }
            // Copy is handled only while an EPUB is active; the key is consumed even if no EPUB
            // view is found.
            if (ctrl && (e.Key == Key.C || e.Key == Key.Insert) && _vm.IsEpubActive)
            {
                var view = this.FindDescendantOfType<EpubReaderView>();
                view?.TryCopySelectedTextAsync();
                e.Handled = true;
                return;
            }

            var settingsOpen = _vm.SettingsVm.IsOpen;
            var helpOpen = _vm.HelpVm.IsOpen;
            // Ctrl with plus or minus scales library cards only when no reader, settings or help
            // is showing; otherwise the key falls through to the zoom and font cases in the switch
            // below.
            if (ctrl && !_vm.IsAnyReaderActive && !settingsOpen && !helpOpen &&
                e.Key is Key.OemPlus or Key.Add or Key.OemMinus or Key.Subtract)
            {
                _vm.Library.StepCardScale(e.Key is Key.OemPlus or Key.Add ? 1 : -1);
                e.Handled = true;
                return;
            }

            // While the adjacent-comic dialog is open it takes every key: arrows and Tab swap
            // focus between its two buttons, Enter or Space run the focused one (anything but
            // Cancel confirms), and Escape cancels.
            if (_vm.IsAdjacentComicDialogOpen)
            {
                if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Tab)
                {
                    if (AdjacentContinueBtn.IsFocused)
                        AdjacentCancelBtn.Focus(NavigationMethod.Unspecified);
                    else
                        AdjacentContinueBtn.Focus(NavigationMethod.Unspecified);
                }
                else if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    if (AdjacentCancelBtn.IsFocused)
                        _vm.CancelAdjacentComicCommand.Execute(null);
                    else
                        _vm.ConfirmAdjacentComicCommand.Execute(null);
                }
                else if (e.Key == Key.Escape)
                {
                    _vm.CancelAdjacentComicCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }

            // With a TextBox focused, plain keys are left for typing instead of being read as
            // commands.
            if (FocusManager?.GetFocusedElement() is TextBox)
                return;

            // Reader is the image-comic reader and epub the EPUB reader; where a key serves both,
            // the image reader is checked first.
            var reader = _vm.ActiveTab?.Reader;
            var epub = _vm.ActiveTab?.EpubReader;

            switch (e.Key)
            {
                case Key.Escape:
                {
                    // Escape closes one layer per press, in order: progress scrub, magnifier,
                    // help, settings, effects panel, thumbnails, EPUB options, fullscreen, and
                    // finally back to the library.
                    var readerView = this.FindDescendantOfType<ReaderView>();
                    if (readerView?.TryCancelProgressScrub() == true)
                    {
                        e.Handled = true;
                        break;
                    }
                    if (reader is { MagnifierActive: true })
                        reader.MagnifierActive = false;
                    else if (_vm.HelpVm.IsOpen)
                        _vm.HelpVm.Close();
                    else if (_vm.SettingsVm.IsOpen)
                        _vm.SettingsVm.Close();
                    else if (reader is { IsEffectsOpen: true })
                        reader.CloseEffects();
                    else if (reader is { ThumbsVisible: true })
                        reader.ToggleThumbs();
                    else if (epub is { IsOptionsOpen: true })
                        epub.IsOptionsOpen = false;
                    else if (_vm.IsFullscreen)
                        ToggleFullscreen();
                    else if (_vm.IsAnyReaderActive)
                        _vm.ReturnActiveTabToLibrary();
                    e.Handled = true;
                    break;
                }

                case Key.F11:
                    ToggleFullscreen();
                    e.Handled = true;
                    break;

                case Key.H:
                    // Hiding the bars is only offered outside fullscreen and while a reader is
                    // showing.
                    if (_vm.IsAnyReaderActive && !_vm.IsFullscreen)
                    {
                        _vm.ToggleBarsVisibility();
                        e.Handled = true;
                    }
                    break;

                case Key.S:
                    _vm.SettingsVm.Toggle();
                    e.Handled = true;
                    break;

                case Key.Right:
                case Key.Space:
                case Key.PageDown:
                    if (reader != null)
                    {
                        // Manga mode reverses direction, so Right, Space and PageDown go to the
                        // previous page there.
                        if (reader.MangaMode) reader.PrevPage(); else reader.NextPage();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.NextStep();
                        e.Handled = true;
                    }
                    break;

                case Key.Left:
                case Key.Back:
                case Key.PageUp:
                    if (reader != null)
                    {
                        if (reader.MangaMode) reader.NextPage(); else reader.PrevPage();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.PrevStep();
                        e.Handled = true;
                    }
                    break;

                case Key.Home:
                    if (reader != null)
                    {
                        reader.FirstPage();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.FirstChapter();
                        e.Handled = true;
                    }
                    break;

                case Key.End:
                    if (reader != null)
                    {
                        reader.LastPage();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.LastChapter();
                        e.Handled = true;
                    }
                    break;

                case Key.T:
                    if (reader != null)
                    {
                        reader.ToggleThumbs();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.ToggleToc();
                        e.Handled = true;
                    }
                    break;

                case Key.M:
                    reader?.ToggleManga();
                    // The key counts as handled only when an image reader exists, so it stays
                    // unhandled in the library or EPUB view.
                    e.Handled = reader != null;
                    break;

                case Key.D:
                    reader?.CycleViewMode();
                    e.Handled = reader != null;
                    break;

                case Key.F:
                    reader?.CycleFitMode();
                    e.Handled = reader != null;
                    break;

                case Key.W:
                    if (reader != null)
                    {
                        // The view mode is chosen by the string "Webtoon", and a HUD message
                        // confirms the change.
                        reader.SetViewModeCommand.Execute("Webtoon");
                        reader.ShowHud(_vm.Loc["hud.viewWebtoon"], false);
                        e.Handled = true;
                    }
                    break;

                case Key.A:
                    reader?.ToggleAutoLevels();
                    e.Handled = reader != null;
                    break;

                case Key.E:
                    if (reader != null)
                    {
                        reader.ToggleEffects();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.ToggleOptions();
                        e.Handled = true;
                    }
                    break;

                case Key.J:
                    if (epub != null)
                    {
                        epub.ToggleJustify();
                        e.Handled = true;
                    }
                    break;

                case Key.R:
                    reader?.Rotate90();
                    e.Handled = reader != null;
                    break;

                case Key.D0:
                case Key.NumPad0:
                    reader?.ResetZoom();
                    e.Handled = reader != null;
                    break;

                case Key.Add:
                case Key.OemPlus:
                    if (reader != null)
                    {
                        reader.ZoomIn();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.IncreaseFont();
                        e.Handled = true;
                    }
                    break;

                case Key.Subtract:
                case Key.OemMinus:
                    if (reader != null)
                    {
                        reader.ZoomOut();
                        e.Handled = true;
                    }
                    else if (epub != null)
                    {
                        epub.DecreaseFont();
                        e.Handled = true;
                    }
                    break;

                case Key.F1:
                    if (_vm.HelpVm.IsOpen)
                        _vm.HelpVm.Close();
                    else
                        _vm.HelpVm.OpenTab(_vm.IsAnyReaderActive ? 0 : 4);
                    e.Handled = true;
                    break;

                case Key.Z:
                    // Z is a hold-to-magnify key; the MagnifierActive check keeps auto-repeat
                    // key-downs from setting it again, and OnKeyUp turns it off.
                    if (reader != null && !reader.MagnifierActive)
                    {
                        reader.MagnifierActive = true;
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Z release always turns the magnifier off, with no check of focus or Handled, so a hold
        /// started in OnKeyDown is ended here.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key == Key.Z)
            {
                var reader = _vm.ActiveTab?.Reader;
                if (reader != null)
                    reader.MagnifierActive = false;
            }
        }
    }
}
