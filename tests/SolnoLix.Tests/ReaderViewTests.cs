/*
 * Headless tests of the comic reader: page drawing, thumbnail and chapter jumps, double-page
 * spreads in both reading orders, the end-of-comic prompt, resume on reopen and webtoon loading.
 * Pages are told apart by width, and Shown reduces the current spread to a pair of widths. Until
 * waits for the asynchronous page loads. Open builds a five-page archive and returns the active
 * tab's reader.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Controls;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.ViewModels;
using SolnoLix.Views;
using Xunit;
using static SolnoLix.Tests.ViewTestHelpers;

namespace SolnoLix.Tests;

public class ReaderViewTests : ProgramTest
{
    /// <summary>Five pages in two folders; page n is (20 + n) px wide and has its own grey.</summary>
    private static readonly (string, int)[] FivePages = { ("a/p1.png", 1), ("a/p2.png", 2), ("b/p3.png", 3), ("b/p4.png", 4), ("b/p5.png", 5) };

    private async Task<ReaderViewModel> Open(string name = "five.cbz")
    {
        // Opening must succeed; otherwise ActiveTab.Reader would be null.
        Assert.True(await _vm.OpenComicAsync(_data.Cbz(name, FivePages)));
        return _vm.ActiveTab!.Reader!;
    }

    /// <summary>
    /// The right width is null while a single page is shown, so (22, null) means page 2 alone.
    /// </summary>
    private static (int, int?) Shown(ReaderViewModel reader) => (reader.LeftBitmap!.Width, reader.RightBitmap?.Width);

    [AvaloniaFact]
    public async Task The_view_draws_the_page_and_follows_thumbnails_chapters_and_next()
    {
        var window = ShowMainWindow(_services);
        var reader = await Open();
        Settle();
        var view = window.Find<ReaderView>();
        // The scroll viewer holding the ComicPageControl is where the drawn colour is sampled.
        var page = view.Find<ScrollViewer>(s => s.Content is ComicPageControl);

        // Each page has its own colour, so the sampled pixel shows which page is drawn.
        Assert.Equal((40, 120, 40), ColorAt(window, page));

        reader.NextPage();
        // Width 22 means page 2 (index 1) has loaded.
        await Until(() => reader.LeftBitmap?.Width == 22);
        Assert.Equal((80, 120, 80), ColorAt(window, page));

        reader.ToggleThumbs();
        Settle();
        // Clicking the thumbnail card with Index 3 must jump straight to that page.
        window.Click(view.Find<Border>(b => b.Classes.Contains("thumb-card") && b.DataContext is ThumbnailItemViewModel { Index: 3 }));
        Assert.Equal(3, reader.CurrentIndex);

        view.Find<Expander>().IsExpanded = true;
        Settle();
        // The "b" chapter starts at b/p3, so the jump lands on index 2, which is 23 px wide once
        // loaded.
        window.Click(view.Find<Button>(b => b.DataContext is ChapterItemViewModel { DisplayName: "b" }));
        Assert.Equal(2, reader.CurrentIndex);
        await Until(() => reader.LeftBitmap?.Width == 23);
        Assert.Equal((120, 120, 120), ColorAt(window, page));

        // No progress scrub is under way, so there is nothing to cancel.
        Assert.False(view.TryCancelProgressScrub());
    }

    [AvaloniaFact]
    public async Task Double_mode_walks_every_page_once_in_both_orders()
    {
        var settings = _services.GetRequiredService<AppSettings>();
        // Page 3 is wide (50 px), so pages 2 and 3 show alone, and page 6 is left alone at the end.
        Assert.True(await _vm.OpenComicAsync(_data.Cbz("wide.cbz", new[] { 1, 2, 30, 4, 5, 6 }.Select((n, i) => ($"p{i + 1}.png", n)))));
        var reader = _vm.ActiveTab!.Reader!;
        var boundary = 0;
        // Records the BoundaryReached delta: 1 for stepping past the end, -1 for stepping before
        // the start.
        reader.BoundaryReached += delta => boundary = delta;
        reader.SetViewModeCommand.Execute("Double");

        // Steps until the boundary is reached and lists the spreads shown on the way.
        async Task<string> Walk(Action step)
        {
            boundary = 0;
            var seen = new List<(int, int?)> { Shown(reader) };
            for (step(); boundary == 0 && seen.Count < 8; step())
            {
                await Until(() => Shown(reader) != seen[^1]);
                seen.Add(Shown(reader));
            }
            return string.Join(" ", seen.Select(s => s.Item2 is int right ? $"{s.Item1}|{right}" : $"{s.Item1}"));
        }

        // In the first pass, 21 is the cover alone, 22 stands alone because the wide 50 follows,
        // 24|25 pair, and 26 is left over. The second pass, after ToggleManga, swaps each pair to
        // 25|24.
        foreach (var (forward, backward) in new[] { ("21 22 50 24|25 26", "26 24|25 50 22 21"), ("21 22 50 25|24 26", "26 25|24 50 22 21") })
        {
            reader.FirstPage();
            await Until(() => Shown(reader) == (21, null));
            Assert.Equal(forward, await Walk(reader.NextPage));
            Assert.Equal(1, boundary);
            reader.LastPage();
            await Until(() => Shown(reader) == (26, null));
            Assert.Equal(backward, await Walk(reader.PrevPage));
            Assert.Equal(-1, boundary);
            // Switching the reading order here makes the second pass walk in the other order.
            reader.ToggleManga();
        }

        // Without the cover offset, the first two pages pair as 21|22, and the wide page still
        // shows alone.
        settings.DoubleCoverOffset = false;
        reader.GoToPage(0);
        await Until(() => Shown(reader) == (21, 22));
        reader.NextPage();
        await Until(() => Shown(reader) == (50, null));
    }

    [AvaloniaFact]
    public async Task The_last_page_offers_the_next_comic_in_the_folder()
    {
        // Ask makes reaching the end open the adjacent-comic prompt rather than acting on its own.
        _services.GetRequiredService<AppSettings>().EndOfComicAction = EndOfComicBehavior.Ask;
        // six.cbz is written into the same folder as five.cbz, so it is the comic the prompt
        // offers.
        _data.Cbz("six.cbz", FivePages);
        var reader = await Open();
        reader.LastPage();
        // Width 25 means the last page (index 4) is on screen.
        await Until(() => reader.LeftBitmap?.Width == 25);

        reader.NextPage();

        // Stepping past the end keeps the reader on its last page and opens the prompt instead.
        Assert.Equal(4, reader.CurrentIndex);
        Assert.True(_vm.IsAdjacentComicDialogOpen);
        Assert.Equal("six.cbz", _vm.AdjacentComicName);

        _vm.CancelAdjacentComicCommand.Execute(null);
        reader.FirstPage();
        reader.PrevPage();
        // The test expects stepping back from the first page to open no prompt.
        Assert.False(_vm.IsAdjacentComicDialogOpen);
        Assert.Equal(0, reader.CurrentIndex);

        // Moving on before the delayed save still keeps the page that was shown.
        reader.GoToPage(2);
        // Opens the comic after this one, with direction 1, in the active tab.
        await _vm.OpenAdjacentComicAsync(1);
        Assert.EndsWith("six.cbz", _vm.ActiveTab!.Reader!.ComicPath);
        // The page shown before the move, index 2, must already be saved for five.cbz.
        Assert.Equal(2, _services.GetRequiredService<LibraryRepository>().GetByPath(reader.ComicPath)!.CurrentPage);
    }

    [AvaloniaFact]
    public async Task Double_mode_reaches_the_end_when_the_last_page_is_on_the_right()
    {
        _services.GetRequiredService<AppSettings>().EndOfComicAction = EndOfComicBehavior.Ask;
        _data.Cbz("six.cbz", FivePages);
        // With the cover offset, spreads are 21, 22|23 and 24|25, so page index 3 shows 24 with 25
        // on the right.
        _services.GetRequiredService<AppSettings>().DoubleCoverOffset = true;
        var reader = await Open();
        reader.SetViewModeCommand.Execute("Double");
        reader.GoToPage(3);
        await Until(() => reader.RightBitmap?.Width == 25);

        reader.NextPage();

        // The reader stays on the spread's left index, 3, while the prompt opens.
        Assert.Equal(3, reader.CurrentIndex);
        Assert.True(_vm.IsAdjacentComicDialogOpen);
    }

    [AvaloniaFact]
    public async Task Reopening_asks_to_continue_or_resumes_by_the_setting()
    {
        var settings = _services.GetRequiredService<AppSettings>();
        var path = _data.Cbz("five.cbz", FivePages);
        await _vm.OpenComicAsync(path);
        _vm.ActiveTab!.Reader!.GoToPage(3);
        // Returning to the library stores page 3 for this comic.
        _vm.ReturnActiveTabToLibrary();

        settings.ContinuePrevious = ContinueBehavior.Ask;
        await _vm.OpenComicAsync(path);
        // Ask opens at the start with a prompt, and ContinueFromSaved then jumps to the stored
        // page.
        Assert.True(_vm.IsContinueDialogOpen);
        Assert.Equal(0, _vm.ActiveTab!.Reader!.CurrentIndex);
        _vm.ContinueFromSavedCommand.Execute(null);
        Assert.Equal(3, _vm.ActiveTab.Reader.CurrentIndex);
        _vm.ReturnActiveTabToLibrary();

        // Auto resumes at page 3 without asking; Begin below starts at 0 without asking.
        settings.ContinuePrevious = ContinueBehavior.Auto;
        await _vm.OpenComicAsync(path);
        Assert.False(_vm.IsContinueDialogOpen);
        Assert.Equal(3, _vm.ActiveTab.Reader!.CurrentIndex);
        _vm.ReturnActiveTabToLibrary();

        settings.ContinuePrevious = ContinueBehavior.Begin;
        await _vm.OpenComicAsync(path);
        Assert.False(_vm.IsContinueDialogOpen);
        Assert.Equal(0, _vm.ActiveTab.Reader!.CurrentIndex);
    }

    [AvaloniaFact]
    public async Task Webtoon_loads_the_pages_from_the_one_in_view()
    {
        // Twelve pages with widths 21 to 32.
        Assert.True(await _vm.OpenComicAsync(_data.Cbz("long.cbz", Enumerable.Range(1, 12).Select(n => ($"p{n}.png", n)))));
        var reader = _vm.ActiveTab!.Reader!;
        reader.SetViewModeCommand.Execute("Webtoon");
        // Waits for the first load of pages around the one in view before narrowing the range.
        await Until(() => reader.WebtoonPages[4].PageBitmap != null);

        // Loads from index 7 and one page ahead. The checks below expect 7 and 8 loaded and their
        // neighbours 5 and 9 left empty.
        reader.EnsureWebtoonRangeLoaded(7, ahead: 1);

        await Until(() => reader.WebtoonPages[7].PageBitmap != null && reader.WebtoonPages[8].PageBitmap != null);
        // Index 7 is p8, so its width is 20 + 8 = 28.
        Assert.Equal(28, reader.WebtoonPages[7].PageBitmap!.PixelSize.Width);
        Assert.Null(reader.WebtoonPages[5].PageBitmap);
        Assert.Null(reader.WebtoonPages[9].PageBitmap);

        // Entered at the last page, the strip keeps it there while the pages above it load and grow.
        reader.SetViewModeCommand.Execute("Single");
        reader.LastPage();
        // The window is shown only now, so the strip lays out while entered at the last page.
        var window = ShowMainWindow(_services);
        reader.SetViewModeCommand.Execute("Webtoon");
        await Until(() => reader.WebtoonPages[10].PageBitmap != null && reader.WebtoonPages[11].PageBitmap != null);
        Settle();
        Assert.Equal(11, reader.CurrentIndex);
        // Once the user scrolls, the page under the top edge is the current one again.
        window.MouseWheel(window.Find<ScrollViewer>(s => s.Name == "WebtoonScroll").CenterIn(window), new Vector(0, 1));
        Settle();
        Assert.Equal(10, reader.CurrentIndex);
    }
}
