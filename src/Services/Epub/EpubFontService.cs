/*
 * Builds the list of font choices for the EPUB reader and maps a saved key back to one of them.
 * LoadFonts puts three presets first. It then adds one entry per font family read from .ttf/.otf
 * files under a fonts folder, and one per named system family. Each key carries a "preset:",
 * "local:" or "system:" prefix. FindFontIndex and ResolveFontFamily match a stored key
 * case-insensitively against that list, falling back to the preset that matches the legacy
 * EpubFontFamily value. Nothing is cached, so each LoadFonts call rescans both the folder and the
 * system catalog.
 */
using Avalonia.Media;
using SolnoLix.Models;
using SkiaSharp;
using System.IO;

namespace SolnoLix.Services.Epub;

/// <summary>
/// Escolha de fonte para o leitor EPUB, incluindo arquivos locais do diretório <c>fonts</c>.
/// </summary>
public sealed record EpubFontChoice(
    string Key,
    string DisplayName,
    FontFamily FontFamily,
    string Category);

/// <summary>
/// Carrega opções de família tipográfica: presets, fontes na pasta local do app e fontes do sistema.
/// </summary>
public static class EpubFontService
{
    /// <summary>Serif padrão de leitura (Georgia/Palatino quando disponíveis).</summary>
    public static readonly FontFamily SerifFallback = new("Georgia, Palatino Linotype, Times New Roman, serif");

    /// <summary>Sans padrão.</summary>
    public static readonly FontFamily SansFallback = new("Segoe UI, Inter, Arial, sans-serif");

    /// <summary>Monoespaçada padrão.</summary>
    public static readonly FontFamily MonoFallback = new("Cascadia Code, Consolas, Courier New, monospace");

    /// <summary>Monta a lista de fontes disponíveis para o leitor.</summary>
    public static IReadOnlyList<EpubFontChoice> LoadFonts(string? customFontsDirectory = null)
    {
        // Presets always occupy indexes 0 to 2, so the legacy fallback lookup finds its key in any
        // list built here.
        var items = new List<EpubFontChoice>
        {
            new("preset:serif", "Serif", SerifFallback, "preset"),
            new("preset:sans", "Sans-serif", SansFallback, "preset"),
            new("preset:mono", "Monoespaciada", MonoFallback, "preset")
        };

        var fontsDir = customFontsDirectory ?? Path.Combine(AppContext.BaseDirectory, "fonts");
        if (Directory.Exists(fontsDir))
        {
            var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The trailing separator makes the Uri denote the folder itself, giving each local
            // FontFamily a base location in which its "#Name" fragment is looked up.
            var folderBase = new Uri(fontsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);

            // Sorting by path makes the file that registers each family the same on every run.
            foreach (var file in Directory.EnumerateFiles(fontsDir, "*.*", SearchOption.AllDirectories)
                         .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                                     || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using var skTypeface = SKTypeface.FromFile(file);
                    var familyName = skTypeface?.FamilyName;
                    // Add returns false for a family already seen, so a family spread over several
                    // files (say Regular and Bold) yields one entry. Files without a readable
                    // family name are skipped.
                    if (string.IsNullOrWhiteSpace(familyName) || !registered.Add(familyName))
                        continue;

                    // All local entries share the folder base, so the family name alone selects
                    // the font.
                    var fontFamily = new FontFamily(folderBase, $"#{familyName}");
                    items.Add(new EpubFontChoice($"local:{familyName}", $"[Portable] {familyName}", fontFamily, "local"));
                }
                catch
                {
                    // Arquivo corrompido ou não é TTF/OTF válido.
                }
            }
        }

        // Failures in the system font catalog are swallowed, so the presets and local fonts are
        // still returned.
        try
        {
            var systemCollection = Avalonia.Media.FontManager.Current?.SystemFonts;
            if (systemCollection is not null)
            {
                // Among names differing only in case, only the first is kept. A family present
                // both in the folder and in the system appears twice, under different keys.
                foreach (var family in systemCollection
                             .Where(f => !string.IsNullOrWhiteSpace(f.Name))
                             .DistinctBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                             .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    items.Add(new EpubFontChoice($"system:{family.Name}", family.Name, family, "system"));
                }
            }
        }
        catch
        {
            // Ignora falhas no catálogo de fontes do SO.
        }

        return items;
    }

    /// <summary>Localiza o índice da fonte pelo identificador ou usa o padrão legado.</summary>
    public static int FindFontIndex(string? key, IReadOnlyList<EpubFontChoice> choices, EpubFontFamily legacyFallback = EpubFontFamily.Serif)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            for (var i = 0; i < choices.Count; i++)
            {
                if (string.Equals(choices[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        // Example: a stored key "local:Lora" no longer in the list, with legacyFallback Mono,
        // searches for "preset:mono" and finds index 2 in a list from LoadFonts.
        var legacyKey = legacyFallback switch
        {
            EpubFontFamily.Sans => "preset:sans",
            EpubFontFamily.Mono => "preset:mono",
            _ => "preset:serif"
        };

        for (var i = 0; i < choices.Count; i++)
        {
            if (string.Equals(choices[i].Key, legacyKey, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        // Reached only when neither key is present, as in a list not built by LoadFonts.
        return 0;
    }

    /// <summary>Objeto <see cref="FontFamily"/> para a opção escolhida ou serif padrão.</summary>
    public static FontFamily ResolveFontFamily(string? key, IReadOnlyList<EpubFontChoice> choices, EpubFontFamily legacyFallback = EpubFontFamily.Serif)
    {
        // An empty list has no entry to index, so the serif preset is returned directly.
        if (choices.Count == 0)
            return SerifFallback;

        var index = FindFontIndex(key, choices, legacyFallback);
        return choices[index].FontFamily;
    }
}
