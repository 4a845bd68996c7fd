using System.Text;
using System.Text.RegularExpressions;
using SolnoLix.Models;

namespace SolnoLix.Services.Epub;

// Parser de .txt: separa párrafos por líneas en blanco, o por salto de línea
// único si así solo resulta un párrafo. Con dos o más encabezados de capítulo
// reconocidos (patrones tipo "Capítulo X", "Chapter X", "Parte III", "Prólogo",
// etc.) arma capítulos y tabla de contenidos como la de los epubs tradicionales;
// sin esos patrones, si hay muchos párrafos, los parte en lotes. Los espacios y
// saltos de línea dentro de un párrafo se colapsan a un espacio.
public static partial class TextBookParser
{
    /// <summary>
    /// Paragraphs per part when no chapter headings are found. For example, 200 paragraphs give
    /// parts of 80, 80 and 40.
    /// </summary>
    private const int ChunkParagraphLimit = 80;

    public static EpubBook Open(string filePath)
    {
        string raw;
        using (var sr = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            raw = sr.ReadToEnd();
        raw = raw.Replace("\r\n", "\n").Replace('\r', '\n');
        string bookTitle = Path.GetFileNameWithoutExtension(filePath);

        // Lines holding only whitespace count as blank, so they also separate paragraphs.
        var paragraphs = BlankLineSplitRegex()
            .Split(raw)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        // A file with no blank lines comes out as one paragraph. In that case each non-blank line
        // becomes a paragraph instead.
        if (paragraphs.Count == 1 && raw.Contains('\n'))
        {
            var lines = raw.Split('\n').Select(l => l.Trim()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count > 1) paragraphs = lines;
        }

        var headingIndices = new List<int>();
        for (int i = 0; i < paragraphs.Count; i++)
            if (IsChapterHeading(paragraphs[i])) headingIndices.Add(i);

        var chapters = new List<EpubChapterInfo>();
        var toc = new List<EpubTocItem>();
        var chapterBlocks = new List<IReadOnlyList<EpubContentBlock>>();

        // Example: headings at paragraphs 3 and 10 of 15 give a leading chapter of paragraphs 0 to
        // 2 titled with the file name, then 3 to 9 and 10 to 14, each opened by its heading. The
        // leading chapter is kept only if it yields blocks.
        if (headingIndices.Count >= 2)
        {
            if (headingIndices[0] > 0)
            {
                var headBlocks = BuildBlocks(paragraphs.Take(headingIndices[0]));
                if (headBlocks.Count > 0)
                {
                    chapters.Add(new EpubChapterInfo(0, "txt-ch-0", "txt://chapter/0", bookTitle));
                    toc.Add(new EpubTocItem(bookTitle, "txt://chapter/0", 0));
                    chapterBlocks.Add(headBlocks);
                }
            }
            for (int hi = 0; hi < headingIndices.Count; hi++)
            {
                int start = headingIndices[hi];
                int end = hi + 1 < headingIndices.Count ? headingIndices[hi + 1] : paragraphs.Count;
                string title = SpaceRegex().Replace(paragraphs[start], " ").Trim();

                var segBlocks = new List<EpubContentBlock>
                {
                    new(EpubBlockKind.Heading1, new List<EpubInlineSpan> { new(title, Bold: true) })
                };
                // Two consecutive headings give a chapter holding only its heading.
                segBlocks.AddRange(BuildBlocks(paragraphs.Skip(start + 1).Take(end - start - 1)));

                int newIdx = chapters.Count;
                chapters.Add(new EpubChapterInfo(newIdx, $"txt-ch-{newIdx}", $"txt://chapter/{newIdx}", title));
                toc.Add(new EpubTocItem(title, $"txt://chapter/{newIdx}", newIdx));
                chapterBlocks.Add(segBlocks);
            }
        }
        else if (paragraphs.Count > ChunkParagraphLimit)
        {
            for (int i = 0; i < paragraphs.Count; i += ChunkParagraphLimit)
            {
                int chapterIdx = chapters.Count;
                string chTitle = paragraphs.Count > ChunkParagraphLimit ? $"{bookTitle} ({chapterIdx + 1})" : bookTitle;
                var segBlocks = BuildBlocks(paragraphs.Skip(i).Take(ChunkParagraphLimit));
                chapters.Add(new EpubChapterInfo(chapterIdx, $"txt-ch-{chapterIdx}", $"txt://chapter/{chapterIdx}", chTitle));
                toc.Add(new EpubTocItem(chTitle, $"txt://chapter/{chapterIdx}", chapterIdx));
                chapterBlocks.Add(segBlocks);
            }
        }
        else
        {
            var allBlocks = BuildBlocks(paragraphs);
            chapters.Add(new EpubChapterInfo(0, "txt-ch-0", "txt://chapter/0", bookTitle));
            toc.Add(new EpubTocItem(bookTitle, "txt://chapter/0", 0));
            chapterBlocks.Add(allBlocks);
        }

        if (chapters.Count == 0)
        {
            chapters.Add(new EpubChapterInfo(0, "txt-ch-0", "txt://chapter/0", bookTitle));
            toc.Add(new EpubTocItem(bookTitle, "txt://chapter/0", 0));
            chapterBlocks.Add(Array.Empty<EpubContentBlock>());
        }

        return EpubBook.CreatePrebuilt(
            filePath: filePath,
            title: bookTitle,
            metadata: new ComicMetadata { Title = bookTitle },
            coverBytes: null,
            chapters: chapters,
            toc: toc,
            chapterBlocks: chapterBlocks);
    }

    // Convierte cada párrafo del .txt en un bloque de lectura, reconociendo
    // separadores de escena (líneas como "* * *", "---" o "===") y colapsando
    // los espacios internos (incluido el salto de línea único) a un espacio.
    private static List<EpubContentBlock> BuildBlocks(IEnumerable<string> paragraphs)
    {
        var blocks = new List<EpubContentBlock>();
        foreach (var p in paragraphs)
        {
            if (DividerRegex().IsMatch(p.Trim()))
            {
                blocks.Add(new EpubContentBlock(EpubBlockKind.Divider, Array.Empty<EpubInlineSpan>()));
                continue;
            }
            // No inline markup is parsed, so each paragraph becomes one plain span.
            string normalized = SpaceRegex().Replace(p, " ").Trim();
            if (!string.IsNullOrWhiteSpace(normalized))
                blocks.Add(new EpubContentBlock(EpubBlockKind.Paragraph,
                    new List<EpubInlineSpan> { new(normalized) }));
        }
        return blocks;
    }

    // Un párrafo es heading de capítulo si es una sola línea, breve y matchea
    // alguno de los patrones clásicos: "Capítulo N" | "Chapter N" | "Parte N" |
    // "Part N" | "Libro N" | "Book N" | "Sección N" | "Section N" |
    // "Prólogo"/"Prologue" | "Epílogo"/"Epilogue" | "Introducción"/"Introduction".
    // Únicamente alfanuméricos romanos, arábigos o nombre a secas.
    private static bool IsChapterHeading(string paragraph)
    {
        // Multi-line paragraphs and those over 90 characters are never headings.
        if (paragraph.Contains('\n') || paragraph.Length > 90) return false;
        return ChapterHeadingRegex().IsMatch(paragraph.Trim());
    }

    [GeneratedRegex(@"\n\s*\n+")] private static partial Regex BlankLineSplitRegex();
    [GeneratedRegex(@"\s+")] private static partial Regex SpaceRegex();
    [GeneratedRegex(@"^(?:\*\s*){3,}$|^(?:-\s*){3,}$|^(?:=\s*){3,}$")]
    private static partial Regex DividerRegex();
    /// <summary>
    /// The number is digits or a run of Roman-numeral letters in either case. An optional suffix
    /// may follow ':', '.', '-' or a dash, as in "Chapter 3: The End". Unnumbered names must stand
    /// alone. Accents on í and ó are optional.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:cap[íi]tulo|chapter|parte|part|libro|book|secci[óo]n|section)\s+[0-9IVXLCDMivxlcdm]+(?:\s*[:.\-–—].*)?|pr[óo]logo|prologue|ep[íi]logo|epilogue|introducci[óo]n|introduction)$", RegexOptions.IgnoreCase)]
    private static partial Regex ChapterHeadingRegex();
}
