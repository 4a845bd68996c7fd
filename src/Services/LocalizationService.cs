using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform;

namespace SolnoLix.Services;

/// <summary>
/// Embedded locale JSONs, key lookup with fallback languages (en, then the
/// Spanish base), {placeholder} substitution, and language-change notification.
/// Locale files live at Assets/Locales/&lt;code&gt;.json.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    public const string FallbackLang = "en";
    public const string BaseLang = "es";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Keyed by language code, case-insensitive. A language whose file is absent or unreadable has
    /// no entry, and lookups skip it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _dicts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Configured language code (or "auto").</summary>
    public string CurrentSetting { get; private set; } = "auto";

    /// <summary>Resolved language code actually used for lookups.</summary>
    public string CurrentLanguage { get; private set; } = BaseLang;

    /// <summary>
    /// Until SetLanguage runs, lookups use BaseLang.
    /// </summary>
    public LocalizationService()
    {
        LoadAllLocales();
    }

    private void LoadAllLocales()
    {
        // Preloads every supported dictionary at startup.
        foreach (var lang in SupportedLanguages)
        {
            try
            {
                string? json = null;
                try
                {
                    // The embedded Avalonia asset is tried first. A file under the executable's
                    // directory is read only if that yields nothing.
                    var uri = new Uri($"avares://SolnoLix/Assets/Locales/{lang.Code}.json");
                    if (AssetLoader.Exists(uri))
                    {
                        using var s = AssetLoader.Open(uri);
                        using var sr = new StreamReader(s);
                        json = sr.ReadToEnd();
                    }
                }
                catch
                {
                    // Falls back to the file next to the executable.
                }

                if (json == null)
                {
                    var filePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Locales", $"{lang.Code}.json");
                    if (File.Exists(filePath)) json = File.ReadAllText(filePath);
                }

                if (!string.IsNullOrWhiteSpace(json))
                {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    // A JSON document that deserialises to null is ignored rather than stored.
                    if (dict != null) _dicts[lang.Code] = dict;
                }
            }
            catch
            {
                // A locale that cannot be read is skipped.
            }
        }
    }

    /// <summary>Indexer used by XAML bindings ({Binding Loc[key]}).</summary>
    public string this[string key] => Translate(key);

    /// <summary>Typed texts for compiled bindings; SetLanguage's empty name refreshes them all.</summary>
    public string MinimizeLabel => this["window.minimize"];
    public string MaximizeLabel => this["window.maximize"];
    public string CommonClose => this["common.close"];
    public string NewTabLabel => this["tabs.new"];
    public string ContinueYesLabel => this["continue.yes"];
    public string ContinueNoLabel => this["continue.no"];
    public string AdjacentContinueLabel => this["adjacent.continue"];
    public string AdjacentCancelLabel => this["adjacent.cancel"];
    public string LibrarySearch => this["library.search"];
    public string SortTitle => this["sort.title"];
    public string SortRecent => this["sort.recent"];
    public string SortName => this["sort.name"];
    public string SortProgress => this["sort.progress"];
    public string FileOpen => this["file.open"];
    public string OpenFolder => this["file.openFolder"];
    public string SettingsTooltip => this["settings.tooltip"];
    public string HelpTooltip => this["help.tooltip"];
    public string ThemeToggle => this["theme.toggle"];
    public string EmptyHint => this["library.emptyHint"];
    public string OpenEllipsis => this["file.openEllipsis"];
    public string ShowInFolder => this["library.showInFolder"];
    public string Remove => this["library.remove"];

    /// <summary>
    /// Stores the setting, resolves "auto" from the OS locale (falling back to "en"),
    /// and raises change notifications for the indexer and the current language.
    /// </summary>
    public void SetLanguage(string setting)
    {
        CurrentSetting = string.IsNullOrWhiteSpace(setting) ? "auto" : setting;
        CurrentLanguage = ResolveLanguage(CurrentSetting, CultureInfo.CurrentUICulture.Name);

        // Both the "Item" and "Item[]" names are raised so indexer bindings refresh. The empty
        // name signals that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
    }

    public static string ResolveLanguage(string setting, string systemLocale)
    {
        // An explicit supported code is accepted case-insensitively and returned lowercased. An
        // unsupported code such as "de" is treated like "auto".
        if (!string.IsNullOrWhiteSpace(setting) &&
            !string.Equals(setting, "auto", StringComparison.OrdinalIgnoreCase) &&
            SupportedLanguages.Any(l => string.Equals(l.Code, setting, StringComparison.OrdinalIgnoreCase)))
        {
            return setting.ToLowerInvariant();
        }

        // Keeps only the language part: "pt-BR" gives "pt" and "en_US" gives "en". A null or
        // unsupported locale resolves to "en".
        var baseCode = (systemLocale ?? "").ToLowerInvariant().Split('-', '_')[0];
        if (!SupportedLanguages.Any(l => l.Code == baseCode)) return FallbackLang;
        return baseCode;
    }

    /// <summary>
    /// Lookup + {placeholder} substitution. Missing keys return the key itself.
    /// </summary>
    public string Translate(string key, params (string name, object? value)[] args)
    {
        var text = LookupRaw(key);
        if (args.Length == 0) return StripSmallHtml(text);

        foreach (var (name, value) in args)
        {
            // Placeholder names match ordinally and case-sensitively, a null value becomes an
            // empty string, and unmatched {name} tokens stay in the text. Tags inside values are
            // stripped too, since substitution runs first.
            text = text.Replace("{" + name + "}", value?.ToString() ?? "", StringComparison.Ordinal);
        }

        return StripSmallHtml(text);
    }

    private string LookupRaw(string key)
    {
        // Order: current language, then fallback, then base.
        foreach (var code in new[] { CurrentLanguage, FallbackLang, BaseLang }.Distinct())
        {
            if (_dicts.TryGetValue(code, out var dict) && dict.TryGetValue(key, out var value))
            {
                return value;
            }
        }

        return key;
    }

    private static string StripSmallHtml(string text)
    {
        // Removes the simple inline tags (small/strong/b/i) embedded in the translations.
        if (!text.Contains('<')) return text;
        // Only these exact tags without attributes are removed; any other markup stays.
        return Regex.Replace(text, @"</?(small|strong|b|i)>", "", RegexOptions.IgnoreCase);
    }

    /// <summary>Languages offered by the application.</summary>
    public static readonly IReadOnlyList<LanguageOption> SupportedLanguages =
    [
        new LanguageOption("es", "Español"),
        new LanguageOption("en", "English"),
        new LanguageOption("it", "Italiano"),
        new LanguageOption("fr", "Français"),
        new LanguageOption("pt", "Português"),
        new LanguageOption("ca", "Català"),
    ];
}
