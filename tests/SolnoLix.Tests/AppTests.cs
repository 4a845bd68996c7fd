using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.ViewModels;
using SolnoLix.Views;
using Xunit;

namespace SolnoLix.Tests;

public class AppTests : ProgramTest
{
    private static List<string> CardTitles(Window window) =>
        window.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("lib-card"))
            .Select(b => ((LibraryCardViewModel)b.DataContext!).Title).ToList();

    [AvaloniaFact]
    public void Main_window_shows_the_library_on_an_empty_tab()
    {
        var window = ViewTestHelpers.ShowMainWindow(_services);

        var library = window.GetVisualDescendants().OfType<LibraryView>().Single();
        Assert.True(library.IsEffectivelyVisible);
        Assert.Equal("Library", Assert.Single(_vm.Tabs).Title);
        Assert.True(_vm.Library.IsEmpty);
    }

    [AvaloniaFact]
    public async Task Library_lists_searches_sorts_and_removes_cards()
    {
        var window = ViewTestHelpers.ShowMainWindow(_services);
        var beta = _data.Cbz("beta.cbz");
        var alpha = _data.Cbz("Alpha 2.cbz");
        var alpha10 = _data.Cbz("Alpha 10.cbz");
        foreach (var path in new[] { beta, alpha, alpha10 })
        {
            await _vm.OpenComicAsync(path);
            _vm.ReturnActiveTabToLibrary();
        }
        window.UpdateLayout();

        Assert.Equal(new[] { "Alpha 10", "Alpha 2", "beta" }, CardTitles(window));

        _vm.Library.SortIndex = 1;
        window.UpdateLayout();
        Assert.Equal(new[] { "Alpha 2", "Alpha 10", "beta" }, CardTitles(window));

        _vm.Library.SearchQuery = "alpha";
        window.UpdateLayout();
        Assert.Equal(new[] { "Alpha 2", "Alpha 10" }, CardTitles(window));

        var thumbs = _services.GetRequiredService<ThumbnailCacheRepository>();
        thumbs.SaveThumbnail(alpha, 0, new byte[] { 1 });
        _vm.Library.SearchQuery = "";
        foreach (var card in _vm.Library.Cards.ToList())
            card.RemoveCommand.Execute(null);

        Assert.True(_vm.Library.IsEmpty);
        Assert.Null(thumbs.GetThumbnail(alpha, 0));
        Assert.Empty(_services.GetRequiredService<LibraryRepository>().GetAll());
    }

    [AvaloniaFact]
    public async Task Tabs_keep_one_active_tab_and_the_stored_session_follows()
    {
        var sessions = _services.GetRequiredService<SessionRepository>();
        var first = _data.Cbz("first.cbz");
        var second = _data.Fb2();
        await _vm.OpenComicAsync(first);
        _vm.NewTab();
        await _vm.OpenComicAsync(second);
        _vm.NewTab();

        Assert.Equal(3, _vm.Tabs.Count);
        Assert.Same(_vm.Tabs[2], Assert.Single(_vm.Tabs, t => t.IsActive));
        // A library tab is not stored.
        Assert.Equal(new[] { (first, false), (second, false) }, sessions.GetTabs().Select(t => (t.FilePath, t.IsActive)));

        _vm.SwitchRelativeTab(1);
        Assert.Same(_vm.Tabs[0], Assert.Single(_vm.Tabs, t => t.IsActive));
        Assert.Equal(new[] { true, false }, sessions.GetTabs().Select(t => t.IsActive));

        _vm.CloseTab(_vm.ActiveTab);
        Assert.Equal(2, _vm.Tabs.Count);
        Assert.Same(_vm.Tabs[0], Assert.Single(_vm.Tabs, t => t.IsActive));
        Assert.True(_vm.IsEpubActive);
        Assert.Equal(new[] { (second, true) }, sessions.GetTabs().Select(t => (t.FilePath, t.IsActive)));
    }

    [AvaloniaFact]
    public async Task A_restart_restores_the_stored_tabs()
    {
        var first = _data.Cbz("first.cbz");
        var second = _data.Fb2();
        await _vm.OpenComicAsync(first);
        _vm.ActiveTab!.Reader!.GoToPage(2);
        _vm.NewTab();
        await _vm.OpenComicAsync(second);
        _vm.SwitchRelativeTab(1);
        _vm.SaveAllOnShutdown();

        var restarted = Host.Build(_data).GetRequiredService<MainWindowViewModel>();
        await restarted.InitializeSessionAsync(null);

        Assert.Equal(new[] { first, second }, restarted.Tabs.Select(t => t.Reader?.ComicPath ?? t.EpubReader?.BookPath));
        Assert.Same(restarted.Tabs[0], restarted.ActiveTab);
        Assert.Equal(2, restarted.ActiveTab!.Reader!.CurrentIndex);

        // A file given at start gets a tab of its own beside a restored book too.
        restarted.SwitchRelativeTab(1);
        restarted.SaveAllOnShutdown();
        var third = _data.Markdown();
        var withFile = Host.Build(_data).GetRequiredService<MainWindowViewModel>();
        await withFile.InitializeSessionAsync(third);
        Assert.Equal(new[] { first, second, third }, withFile.Tabs.Select(t => t.Reader?.ComicPath ?? t.EpubReader?.BookPath));
    }

    [Fact]
    public void Every_key_used_in_src_is_in_all_six_locale_files()
    {
        var src = Path.Combine(RepoRoot(), "src");
        var locales = Directory.GetFiles(Path.Combine(src, "Assets", "Locales"), "*.json")
            .ToDictionary(Path.GetFileNameWithoutExtension, f => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(f))!);
        Assert.Equal(new[] { "ca", "en", "es", "fr", "it", "pt" }, locales.Keys.Order());

        var namespaces = locales["es"].Keys.Select(k => k.Split('.')[0]).ToHashSet();
        var used = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".cs") || f.EndsWith(".axaml")) && !f.Contains("/obj/") && !f.Contains("/bin/")))
        {
            var text = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(text, @"(?:Loc\[|_loc\[|Translate\(|this\[)""([^""]+)"""))
                used.Add(m.Groups[1].Value);
            foreach (Match m in Regex.Matches(text, @"Loc\[([a-zA-Z]+\.[a-zA-Z.]+)\]"))
                used.Add(m.Groups[1].Value);
            // Keys picked by ternaries and switches are plain literals in a known namespace.
            foreach (Match m in Regex.Matches(text, @"""([a-z]+)\.([a-zA-Z]+(?:\.[a-zA-Z]+)*)"""))
                if (namespaces.Contains(m.Groups[1].Value))
                    used.Add(m.Groups[1].Value + "." + m.Groups[2].Value);
        }

        Assert.Contains("hud.noPrevComic", used);
        foreach (var (lang, dict) in locales)
            Assert.Empty(used.Where(k => !dict.ContainsKey(k)).Select(k => lang + ": " + k));
    }

    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "src", "Assets")))
            dir = dir.Parent;
        return dir.FullName;
    }
}
