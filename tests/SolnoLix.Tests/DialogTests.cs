/*
 * Headless Avalonia tests for the export and help dialogs, driven through the main view model and
 * a real window. Each test gets its own files, services and main view model from ProgramTest. A
 * test opens a comic, then sets dialog view-model properties or presses keys, and finally checks
 * dialog state, visible text or the written archive. The save-path prompt is replaced by a
 * delegate that returns a path in the test folder, so no picker is shown.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Sources;
using SolnoLix.ViewModels;
using SolnoLix.Views;
using Xunit;
using static SolnoLix.Tests.ViewTestHelpers;

namespace SolnoLix.Tests;

public class DialogTests : ProgramTest
{
    [AvaloniaFact]
    public async Task Export_writes_every_page_at_the_chosen_scale_and_format()
    {
        await _vm.OpenComicAsync(_data.Cbz());
        // The fields below are set only after the request has opened the dialog for this comic, so
        // the request's own setup cannot replace them.
        _vm.ActiveTab!.Reader!.RequestExportCommand.Execute(null);
        var export = _vm.ExportVm;
        var output = _data.At("out.cbz");
        // Stands in for the save-file prompt by returning a fixed path, so StartExportCommand
        // writes straight to out.cbz.
        export.RequestSaveFilePathAsync = _ => Task.FromResult<string?>(output);
        export.FormatIndex = 1;
        export.ScaleModeIndex = 1;
        // The 15 x 15 size checked on the exported third page below depends on this scale value of
        // 50.
        export.ScaleValue = 50;

        await export.StartExportCommand.ExecuteAsync(null);

        // A finished export is expected to close the dialog. A cancelled one leaves it open, as
        // the next test shows.
        Assert.False(export.IsOpen);
        // The output is reopened through the same factory the reader uses. Names must keep natural
        // order (p1, p2, p10), not string order (p1, p10, p2).
        using var exported = ComicSourceFactory.Open(output);
        Assert.Equal(new[] { "p1.png", "p2.png", "p10.png" }, exported.Pages.Select(p => p.Name));
        // Index 2 is p10, the third name in the list above.
        using var page = await exported.DecodePageAsync(2);
        Assert.Equal((15, 15), (page!.Width, page.Height));
    }

    [AvaloniaFact]
    public async Task A_cancelled_export_says_so_and_leaves_no_file()
    {
        // Thirty large 1600 x 2400 PNG pages make the export run long enough for the posted cancel
        // to arrive before it ends.
        using var big = new SKBitmap(1600, 2400);
        big.Erase(SKColors.CadetBlue);
        var png = SKImage.FromBitmap(big).Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var path = _data.At("big.cbz");
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            for (int i = 0; i < 30; i++)
                using (var s = zip.CreateEntry($"{i:D2}.png").Open()) s.Write(png);
        await _vm.OpenComicAsync(path);
        var export = _vm.ExportVm;
        _vm.ActiveTab!.Reader!.RequestExportCommand.Execute(null);
        // A single thread keeps the export from racing through every page before the cancel is
        // handled.
        export.Threads = 1;
        var output = _data.At("out.cbz");
        export.RequestSaveFilePathAsync = _ =>
        {
            // Cancel as soon as the export has started and given the UI thread back.
            Dispatcher.UIThread.Post(() => export.CancelOrCloseCommand.Execute(null));
            return Task.FromResult<string?>(output);
        };

        await export.StartExportCommand.ExecuteAsync(null);

        // The expected text is looked up through the same LocalizationService key, so the check
        // holds in whichever language is active.
        Assert.Equal(_services.GetRequiredService<LocalizationService>()["err.exportCancelled"], export.StatusMessage);
        Assert.False(export.IsExporting);
        // Unlike a finished export, a cancelled one keeps the dialog open, so the user can retry.
        Assert.True(export.IsOpen);
        // The cancelled export must leave no partial archive at the chosen path.
        Assert.False(File.Exists(output));
    }

    [AvaloniaFact]
    public async Task Both_dialogs_show_and_F1_opens_help_on_its_tab()
    {
        // The last export's size, which the dialog's hidden size box must not overwrite.
        var settings = _services.GetRequiredService<AppSettings>();
        settings.ExportScaleMode = "percent";
        settings.ExportScaleValue = 50;
        // A shown main window is needed so that F1 and Escape travel through the real key
        // handling.
        var window = ShowMainWindow(_services);
        // English makes the literal texts below ("SolnoLix", "Ctrl+T", "0 / 3") match.
        _services.GetRequiredService<LocalizationService>().SetLanguage("en");

        // With no comic open, F1 is expected to open help on its About tab, which shows the
        // program name.
        window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Settle();
        var help = window.Find<HelpDialog>();
        Assert.True(help.IsEffectivelyVisible);
        Assert.True(_vm.HelpVm.IsAboutTab);
        Assert.Contains(help.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "SolnoLix");
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // Escape closes help without any other step.
        Assert.False(_vm.HelpVm.IsOpen);

        await _vm.OpenComicAsync(_data.Cbz());
        // With a comic open, the same key opens help on the navigation tab instead of About.
        window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Assert.True(_vm.HelpVm.IsNavTab);
        // Tab "3" is expected to show a visible line starting with "Ctrl+T".
        _vm.HelpVm.SelectTabCommand.Execute("3");
        Settle();
        Assert.Contains(help.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text!.StartsWith("Ctrl+T"));
        _vm.HelpVm.Close();

        _vm.ActiveTab!.Reader!.RequestExportCommand.Execute(null);
        Settle();
        var export = window.Find<ExportDialog>();
        Assert.True(export.IsEffectivelyVisible);
        // "0 / 3" is the progress counter before any page is exported: none of the comic's three
        // pages are done yet.
        Assert.Contains(export.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "0 / 3");
        Assert.Equal(50, _vm.ExportVm.ScaleValue);
        // Find takes the first NumericUpDown in the dialog. After layout, both it and the view
        // model must still hold the saved 50.
        Assert.Equal(50, export.Find<NumericUpDown>().Value);
    }
}
