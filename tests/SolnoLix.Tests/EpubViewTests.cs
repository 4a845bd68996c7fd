/*
 * Headless tests of the text-book reader: first chapter display, stepping, picking from the
 * contents tree, splitting a long chapter into pages, and mouse selection in a justified
 * paragraph. Open shows the main window, opens the test EPUB and returns the window, the reader
 * view and the tab's EPUB view model. Shown reads back the text of a named panel from the runs of
 * its SelectableTextBlocks. Checks therefore test what the view draws, not only the model.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Controls;
using SolnoLix.Services.Epub;
using SolnoLix.ViewModels;
using SolnoLix.Views;
using Xunit;
using static SolnoLix.Tests.ViewTestHelpers;

namespace SolnoLix.Tests;

public class EpubViewTests : ProgramTest
{
    /// <summary>
    /// extraParagraphs lengthens the first chapter so that pagination has more than one page to
    /// split.
    /// </summary>
    private async Task<(Window, EpubReaderView, EpubReaderViewModel)> Open(int extraParagraphs = 0)
    {
        var window = ShowMainWindow(_services);
        // Opening must succeed; otherwise ActiveTab.EpubReader below would be null.
        Assert.True(await _vm.OpenComicAsync(_data.Epub(extraParagraphs: extraParagraphs)));
        Settle();
        return (window, window.Find<EpubReaderView>(), _vm.ActiveTab!.EpubReader!);
    }

    /// <summary>The text the reading panel shows, from its text blocks' runs.</summary>
    private static string Shown(EpubReaderView view, string panel) =>
        string.Join("\n", view.Find<StackPanel>(p => p.Name == panel).GetVisualDescendants().OfType<SelectableTextBlock>()
            .Select(tb => string.Concat(tb.Inlines!.OfType<Run>().Select(r => r.Text))));

    [AvaloniaFact]
    public async Task A_book_shows_its_first_chapter_and_steps_to_the_next()
    {
        var (window, view, reader) = await Open();

        Assert.Contains("It was a dark night.", Shown(view, "ScrollBlocksPanel"));

        // In the default mode one step moves to the next chapter. The panel must then hold only
        // chapter 1's text.
        reader.NextStep();
        Settle();

        Assert.Equal(1, reader.CurrentChapterIndex);
        Assert.Contains("Morning came.", Shown(view, "ScrollBlocksPanel"));
        Assert.DoesNotContain("dark night", Shown(view, "ScrollBlocksPanel"));

        // With nothing else open, Escape returns the tab to the library.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // The tab must leave every reader mode.
        Assert.False(_vm.ActiveTab!.IsAnyReaderMode);
    }

    [AvaloniaFact]
    public async Task A_contents_pick_opens_its_chapter()
    {
        var (_, view, reader) = await Open();

        // Setting SelectedItem acts like a user pick. The view model must switch to that chapter
        // and mark the entry active.
        view.Find<TreeView>().SelectedItem = reader.TocItems[1];
        Settle();

        Assert.Equal(1, reader.CurrentChapterIndex);
        Assert.True(reader.TocItems[1].IsActive);
        Assert.Contains("Morning came.", Shown(view, "ScrollBlocksPanel"));
    }

    [AvaloniaFact]
    public async Task A_long_chapter_is_split_into_pages_that_fit_and_next_turns_them()
    {
        var (_, view, reader) = await Open(extraParagraphs: 30);

        // Mode 1 is the mode whose text the loop reads from PaginatedBlocksPanel.
        reader.ReadingModeIndex = 1;
        Settle();

        // The page split needs the measurer the view supplies. With 30 extra paragraphs, the
        // chapter must need more than two pages.
        Assert.NotNull(reader.PageHeightMeasurer);
        Assert.True(reader.TotalPagesInChapter > 2);
        var panel = view.Find<StackPanel>(p => p.Name == "PaginatedBlocksPanel");
        var host = view.Find<Panel>(p => p.Name == "ReadingHost");
        var pages = new List<string>();
        for (int i = 0; i < reader.TotalPagesInChapter; i++)
        {
            Assert.Equal(i, reader.CurrentPageInChapter);
            // Each page must fit the reading host's height minus the top and bottom margins, so no
            // page overflows.
            Assert.True(panel.Bounds.Height <= host.Bounds.Height - reader.MarginTop - reader.MarginBottom,
                $"page {i} is {panel.Bounds.Height} high in {host.Bounds.Height}");
            pages.Add(Shown(view, "PaginatedBlocksPanel"));
            // The step after the last page goes on to the next chapter, which is why chapter index
            // 1 is checked after the loop.
            reader.NextStep();
            Settle();
        }

        Assert.Equal(1, reader.CurrentChapterIndex);
        // Block breaks become spaces so phrases can be searched across the joined pages. The
        // trailing " goes" keeps "Paragraph 3" from matching "Paragraph 30".
        var all = string.Join("\n", pages).Replace("\n", " ");
        Assert.Contains("It was a dark night.", pages[0]);
        Assert.True(all.IndexOf("Paragraph 29 goes") > all.IndexOf("Paragraph 3 goes"));
        // The chapter's final paragraph must land on its last page.
        Assert.Contains("Paragraph 30 goes", pages[^1]);
    }

    [AvaloniaFact]
    public void A_drag_over_a_justified_paragraph_selects_its_text()
    {
        var font = new FontFamily("Inter");
        // The control is built and hosted on its own, outside the reader. The first span ends in a
        // line break, and the second is bold.
        var paragraph = new JustifiedParagraphControl(
            new[] { new EpubInlineSpan("Alpha beta\n"), new EpubInlineSpan("gamma", Bold: true), new EpubInlineSpan(" delta epsilon") },
            font, 20, 30, FontWeight.Normal, Brushes.Black, 600, new Thickness(0), null, false);
        var started = 0;
        // Counts the times SelectionStarted is raised; each of the two presses below must raise it
        // once.
        paragraph.SelectionStarted += () => started++;
        var window = new Window { Width = 700, Height = 200, Content = paragraph };
        window.Show();
        Settle();
        // The paragraph's top-left corner in window coordinates, to which every pointer position
        // below is relative.
        var origin = paragraph.TranslatePoint(default, window)!.Value;
        // Measures a string with the same font and size 20 as the paragraph, including trailing
        // spaces, so the pointer lands on known characters.
        double Width(string s, FontWeight weight) =>
            new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(font, FontStyle.Normal, weight), 20, null)
                .WidthIncludingTrailingWhitespace;
        // One pixel short of bold "gamma"'s width at y 45, so the drag ends inside its last letter
        // on the second line.
        var gammaEnd = origin + new Point(Width("gamma", FontWeight.Bold) - 1, 45);

        // The line break ends the first line, so "gamma" starts the second.
        window.MouseDown(origin + new Point(1, 15), MouseButton.Left);
        window.MouseMove(gammaEnd);
        window.MouseUp(gammaEnd, MouseButton.Left);
        // The selection spans the line break, so SelectedText keeps the "\n" between the lines.
        Assert.Equal("Alpha beta\ngamma", paragraph.SelectedText);

        // A press in the empty end of the first line selects from there: the line is hit over its
        // whole width and is not stretched.
        window.MouseDown(origin + new Point(500, 15), MouseButton.Left);
        window.MouseMove(gammaEnd);
        window.MouseUp(gammaEnd, MouseButton.Left);
        // Only the rest of the first line (its break) and "gamma" are selected.
        Assert.Equal("\ngamma", paragraph.SelectedText);

        Assert.Equal(2, started);

        // ClearSelection must drop the selection so that HasSelection turns false.
        paragraph.ClearSelection();
        Assert.False(paragraph.HasSelection);
    }
}
