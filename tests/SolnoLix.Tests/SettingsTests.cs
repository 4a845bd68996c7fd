/*
 * Tests of the settings view model and drawer: values surviving a restart, language switching,
 * clearing and compacting the thumbnail store, and the drawer's tabs with per-comic effects. The
 * constructor resolves SettingsViewModel from the test's own services. SelectLanguage picks a
 * language by its code.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.ViewModels;
using SolnoLix.Views;
using Xunit;
using static SolnoLix.Tests.ViewTestHelpers;

namespace SolnoLix.Tests;

public class SettingsTests : ProgramTest
{
    private readonly SettingsViewModel _settings;

    public SettingsTests() => _settings = _services.GetRequiredService<SettingsViewModel>();

    private void SelectLanguage(string code) =>
        _settings.LanguageIndex = _settings.Languages.ToList().FindIndex(l => l.Code == code);

    [AvaloniaFact]
    public void Changed_settings_come_back_after_a_restart()
    {
        _settings.ThemeIndex = 1;
        _settings.EpubFontSize = 22;
        _settings.MagnifierZoom = 3.14;
        _settings.EndOfComicActionIndex = 2;
        _settings.DefaultBrightness = 120;

        // A second provider on the same database file stands for a restart, so values must come
        // back from storage.
        var restarted = Host.Build(_data).GetRequiredService<SettingsViewModel>();

        Assert.Equal(1, restarted.ThemeIndex);
        Assert.Equal(22, restarted.EpubFontSize);
        // 3.14 comes back as 3.1, so the zoom is kept to one decimal.
        Assert.Equal(3.1, restarted.MagnifierZoom);
        Assert.Equal(2, restarted.EndOfComicActionIndex);
        Assert.Equal(120, restarted.DefaultBrightness);
        // Read straight from SettingsRepository, the stored value for index 2 is
        // EndOfComicBehavior.None.
        Assert.Equal(EndOfComicBehavior.None, new SettingsRepository(new AppDatabase(_data.DbPath)).Load().EndOfComicAction);
    }

    [AvaloniaFact]
    public async Task The_language_switches_the_texts_and_reader_tabs_keep_their_titles()
    {
        var main = _vm;
        await main.OpenComicAsync(_data.Fb2());
        // One tab for the FB2 book and one new library tab.
        main.NewTab();

        SelectLanguage("fr");

        var loc = _services.GetRequiredService<LocalizationService>();
        Assert.Equal("Réglages", loc["settings.title"]);
        // The reader tab keeps the book's own title, while the library tab's title is translated.
        Assert.Equal("Test Book", main.Tabs[0].Title);
        Assert.Equal("Bibliothèque", main.Tabs[1].Title);
    }

    [AvaloniaFact]
    public async Task Clearing_the_thumbnail_cache_empties_it_and_reports_the_count()
    {
        var thumbs = _services.GetRequiredService<ThumbnailCacheRepository>();
        // Three thumbnails for one book, so the report must count 3.
        for (int i = 0; i < 3; i++) thumbs.SaveThumbnail("a.cbz", i, new byte[] { 1, 2, 3 });
        // English makes the status message match the literal text.
        SelectLanguage("en");

        await _settings.ClearThumbnailCacheCommand.ExecuteAsync(null);

        Assert.Null(thumbs.GetThumbnail("a.cbz", 0));
        Assert.StartsWith("3 thumbnails cleared", _settings.DatabaseStatusMessage);
        Assert.False(_settings.IsDatabaseBusy);

        // Compacting purges the thumbnails of books not in the library and gives their room back.
        for (int i = 0; i < 40; i++) thumbs.SaveThumbnail("gone.cbz", i, new byte[50_000]);
        var db = _services.GetRequiredService<AppDatabase>();
        var before = db.GetDatabaseSizeMb();
        await _settings.CompactDatabaseCommand.ExecuteAsync(null);
        // Compacting must shrink the database to under a quarter of its earlier size.
        Assert.True(db.GetDatabaseSizeMb() < before / 4, $"{db.GetDatabaseSizeMb()} MB after {before} MB");
    }

    [AvaloniaFact]
    public async Task The_drawer_shows_each_tab_and_the_comic_tab_changes_that_comic()
    {
        var window = ShowMainWindow(_services);
        var main = _vm;
        await main.OpenComicAsync(_data.Cbz());
        var reader = main.ActiveTab!.Reader!;
        SelectLanguage("en");
        _settings.Toggle();
        Settle();
        var drawer = window.Find<SettingsDrawerView>();
        // Lists the visible, non-null texts in the drawer, so each check sees only the selected
        // tab.
        List<string> Shown() => drawer.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && t.Text != null).Select(t => t.Text!).ToList();

        // The first tab, open by default, shows "Cover size".
        Assert.Contains("Cover size", Shown());
        // Each of tabs 2, 3 and 4 must show its own label and hide the first tab's.
        foreach (var (tab, label) in new[] { ("2", "When a comic is reopened"), ("3", "Reading mode"), ("4", "Language") })
        {
            _settings.SelectTabCommand.Execute(tab);
            Settle();
            Assert.Contains(label, Shown());
            Assert.DoesNotContain("Cover size", Shown());
        }
        _settings.SelectTabCommand.Execute("2");
        // Sub-tab 3 of the comic settings holds the magnifier size.
        _settings.SelectComicSubTabCommand.Execute("3");
        Settle();
        Assert.Contains("Magnifier size (Z)", Shown());
        _settings.SelectTabCommand.Execute("3");
        _settings.SelectEpubSubTabCommand.Execute("1");
        Settle();
        Assert.Contains("Column width", Shown());

        // Switches the comic tab to effects for the open comic only.
        window.Click(drawer.Find<Button>(b => b.Content as string == "This comic"));
        Assert.Contains("Effects for this comic", Shown());
        _settings.ComicBrightness = 150;
        Assert.Equal(150, reader.Brightness);
        // The per-comic brightness applies to the open reader at once and is stored in that
        // comic's library record.
        Assert.Equal(150, _services.GetRequiredService<LibraryRepository>().GetByPath(reader.ComicPath)!.ImageSettings!.Brightness);
    }
}
