/*
 * Turns a Markdown file into a prebuilt book. Open reads and normalizes the text, ParseLines walks
 * it line by line into content blocks tagged with their heading level and plain title, and Open
 * then groups those blocks into chapters and table-of-contents entries. ParseInlines turns
 * emphasis, code and link markers into styled spans, and StripInlineMarkers reuses it to get plain
 * heading text. The document title is the first level-1 heading, which ParseLines passes back by
 * reference. Image blocks keep only their path; their bytes come through ResolveLocalImage,
 * relative to the document's folder.
 */
using System.Text;
using System.Text.RegularExpressions;
using SolnoLix.Models;

namespace SolnoLix.Services.Epub;

// Parser de Markdown.
// Soporta: encabezados ATX (#-######) y setext (===/---), párrafos, bloques de
// código delimitados con ``` o ~~~ (render monospace), listas (-/*/+/1.), citas (>),
// separadores (---), imágenes locales (![alt](ruta)), énfasis/código/enlaces
// inline (** __ * _ ` [t](u)). El documento se parte en capítulos por los
// encabezados H1 o H2; los encabezados inferiores forman la tabla de contenidos.
public static partial class MarkdownBookParser
{
    public static EpubBook Open(string filePath)
    {
        string text;
        // A byte order mark, if present, overrides the UTF-8 default.
        using (var sr = new StreamReader(filePath, Encoding.UTF8, true))
            text = sr.ReadToEnd();
        // CRLF must be replaced before a lone CR; in the other order each CRLF would become two
        // newlines, and the extra blank lines would split paragraphs.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string[] lines = text.Split('\n');
        // The full path gives a bare file name its folder too, so ResolveLocalImage finds its
        // images.
        string baseDir = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "";
        string fallbackTitle = Path.GetFileNameWithoutExtension(filePath);

        string? docTitle = null;
        // Non-heading blocks carry level 0 and an empty title, so only headings can start chapters
        // or add TOC entries.
        var parsed = new List<(EpubContentBlock block, int level, string title)>();
        ParseLines(lines, parsed, ref docTitle);

        int h1Count = parsed.Count(x => x.level == 1);
        int h2Count = parsed.Count(x => x.level == 2);
        // Capítulos por los H1 si hay 2 o más; si no, por los H2 si hay 2 o más; si no, un solo capítulo.
        int splitLevel = h1Count >= 2 ? 1 : (h1Count <= 1 && h2Count >= 2 ? 2 : 0);

        var chapters = new List<EpubChapterInfo>();
        var toc = new List<EpubTocItem>();
        var chapterBlocks = new List<IReadOnlyList<EpubContentBlock>>();

        if (splitLevel == 0)
        {
            string chTitle = docTitle ?? fallbackTitle;
            var blocks = parsed.Select(x => x.block).ToList();
            chapters.Add(new EpubChapterInfo(0, "md-ch-0", "md://chapter/0", chTitle));
            var chItem = new EpubTocItem(chTitle, "md://chapter/0", 0);
            // In single-chapter mode only level 2 and 3 headings become TOC children, all pointing
            // at chapter 0; H1 and levels 4 to 6 get no entry.
            foreach (var x in parsed.Where(x => x.level is >= 2 and <= 3 && !string.IsNullOrWhiteSpace(x.title)))
                chItem.Children.Add(new EpubTocItem(x.title, "md://chapter/0", 0));
            toc.Add(chItem);
            chapterBlocks.Add(blocks);
        }
        else
        {
            var currentBlocks = new List<EpubContentBlock>();
            string currentTitle = docTitle ?? fallbackTitle;
            EpubTocItem? currentToc = null;

            // Closes the chapter being built. It does nothing while no blocks are collected, so a
            // document that opens with a split heading gets no empty leading chapter.
            // currentBlocks is copied because it is cleared and reused.
            void Flush()
            {
                if (currentBlocks.Count == 0) return;
                int idx = chapters.Count;
                chapters.Add(new EpubChapterInfo(idx, $"md-ch-{idx}", $"md://chapter/{idx}", currentTitle));
                // A pending entry exists when a split heading or a deeper heading already created
                // it; otherwise this is preamble content titled with the document or file name.
                currentToc ??= new EpubTocItem(currentTitle, $"md://chapter/{idx}", idx);
                toc.Add(currentToc);
                chapterBlocks.Add(currentBlocks.ToList());
                currentBlocks.Clear();
                currentToc = null;
            }

            foreach (var (block, level, title) in parsed)
            {
                if (level == splitLevel && !string.IsNullOrWhiteSpace(title))
                {
                    // The index predicted below is the one Flush will assign, because the heading
                    // block added to currentBlocks makes sure this chapter is not skipped.
                    Flush();
                    currentTitle = title;
                    int nextIdx = chapters.Count;
                    currentToc = new EpubTocItem(currentTitle, $"md://chapter/{nextIdx}", nextIdx);
                    currentBlocks.Add(block);
                }
                else if (level > splitLevel && !string.IsNullOrWhiteSpace(title))
                {
                    // Deeper headings point at the chapter still being built, whose index will be
                    // chapters.Count when it is flushed.
                    int idx = chapters.Count;
                    currentToc ??= new EpubTocItem(currentTitle, $"md://chapter/{idx}", idx);
                    currentToc.Children.Add(new EpubTocItem(title, $"md://chapter/{idx}", idx));
                    currentBlocks.Add(block);
                }
                else
                {
                    // Non-headings, headings with a blank title and headings above the split
                    // level, such as an H1 when splitting by H2, become plain content with no TOC
                    // entry.
                    currentBlocks.Add(block);
                }
            }
            Flush();
        }

        // This only happens when parsing produced no blocks at all, for example an empty file. The
        // fallback keeps at least one chapter in the book.
        if (chapters.Count == 0)
        {
            chapters.Add(new EpubChapterInfo(0, "md-ch-0", "md://chapter/0", fallbackTitle));
            toc.Add(new EpubTocItem(fallbackTitle, "md://chapter/0", 0));
            chapterBlocks.Add(Array.Empty<EpubContentBlock>());
        }

        // docTitle can be empty, for example from a heading "# ###" whose closing hashes are
        // trimmed away; the file name is used then.
        string bookTitle = !string.IsNullOrWhiteSpace(docTitle) ? docTitle! : fallbackTitle;
        var meta = new ComicMetadata { Title = bookTitle };
        // The resolver captures baseDir, so relative image paths are looked up against the
        // Markdown file's folder.
        return EpubBook.CreatePrebuilt(
            filePath: filePath, title: bookTitle, metadata: meta, coverBytes: null,
            chapters: chapters, toc: toc, chapterBlocks: chapterBlocks,
            resourceResolver: relPath => ResolveLocalImage(baseDir, relPath));
    }

    /// <summary>
    /// Each branch advances i itself and continues. The order of the checks matters: setext comes
    /// before the divider check so "Title" followed by "---" is a heading, and the divider check
    /// comes before lists so "- - -" is a divider.
    /// </summary>
    private static void ParseLines(string[] lines, List<(EpubContentBlock block, int level, string title)> output, ref string? docTitle)
    {
        var paraBuf = new List<string>();

        void FlushParagraph()
        {
            if (paraBuf.Count == 0) return;
            // Each buffered line is trimmed and joined with one space, so "  Hola" and "mundo "
            // become "Hola mundo".
            string joined = string.Join(" ", paraBuf.Select(s => s.Trim())).Trim();
            paraBuf.Clear();
            if (string.IsNullOrWhiteSpace(joined)) return;
            output.Add((new EpubContentBlock(EpubBlockKind.Paragraph, ParseInlines(joined)), 0, ""));
        }

        int i = 0;
        while (i < lines.Length)
        {
            string line = lines[i];
            string trimmed = line.Trim();

            // --- Línea en blanco: cierra el párrafo actual ---
            if (trimmed.Length == 0) { FlushParagraph(); i++; continue; }

            // --- Bloque de código fenced: ``` o ~~~ (render monospace) ---
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                FlushParagraph();
                // The fence is the first three characters, so ``` closes only on ``` and ~~~ only
                // on ~~~. Any text after the fence is ignored.
                string fence = trimmed[..3];
                var code = new List<string>();
                i++;
                // A fence that is never closed takes in every line up to the end of the file.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith(fence, StringComparison.Ordinal))
                {
                    code.Add(lines[i]);
                    i++;
                }
                if (i < lines.Length) i++; // consumir la fence de cierre
                string codeText = string.Join("\n", code);
                // Code keeps its raw lines and indentation and is emitted as a Quote block with
                // one monospace span, the same flag ParseInlines uses for inline code. An empty
                // fence emits nothing.
                if (!string.IsNullOrEmpty(codeText))
                    output.Add((new EpubContentBlock(EpubBlockKind.Quote,
                        new List<EpubInlineSpan> { new EpubInlineSpan(codeText, false, false, true) }), 0, ""));
                continue;
            }

            // --- Heading ATX: # a ###### ---
            var atx = AtxHeadingRegex().Match(trimmed);
            if (atx.Success)
            {
                FlushParagraph();
                // The regex needs whitespace after one to six hashes, so "#tag" and a line of
                // seven hashes fall through to the paragraph path.
                int level = atx.Groups[1].Value.Length;
                // Closing hashes are trimmed for the title: "## Intro ##" becomes "Intro".
                string rawTitle = atx.Groups[2].Value.Trim().TrimEnd('#').Trim();
                string cleanTitle = StripInlineMarkers(rawTitle);
                // If docTitle is still null and this is not an H1, it stays null, so the first H1
                // (ATX or setext) becomes the document title.
                docTitle ??= level == 1 ? cleanTitle : null;
                // Levels 3 to 6 all render as Heading3, but the tuple keeps the real level for
                // chapter and TOC decisions.
                var blockKind = level switch { 1 => EpubBlockKind.Heading1, 2 => EpubBlockKind.Heading2, _ => EpubBlockKind.Heading3 };
                output.Add((new EpubContentBlock(blockKind, ParseInlines(atx.Groups[2].Value.Trim())), level, cleanTitle));
                i++;
                continue;
            }

            // --- Heading Setext: texto seguido de === o --- ---
            if (i + 1 < lines.Length)
            {
                string next = lines[i + 1].Trim();
                // An "===" underline turns only the current line into an H1; earlier buffered
                // lines are flushed as a paragraph first, so "a", "b", "===" give paragraph "a"
                // and heading "b".
                if (SetextH1Regex().IsMatch(next))
                {
                    FlushParagraph();
                    string cleanTitle = StripInlineMarkers(trimmed);
                    docTitle ??= cleanTitle;
                    output.Add((new EpubContentBlock(EpubBlockKind.Heading1, ParseInlines(trimmed)), 1, cleanTitle));
                    i += 2;
                    continue;
                }
                // With lines already buffered, a "---" underline is not an H2: "a", "b", "---"
                // give paragraph "a b" and then a divider on the next pass.
                if (SetextH2Regex().IsMatch(next) && paraBuf.Count == 0)
                {
                    FlushParagraph();
                    string cleanTitle = StripInlineMarkers(trimmed);
                    output.Add((new EpubContentBlock(EpubBlockKind.Heading2, ParseInlines(trimmed)), 2, cleanTitle));
                    i += 2;
                    continue;
                }
            }

            // --- Separador horizontal (no H2 setext previo sin línea vacía) ---
            if (HrRegex().IsMatch(trimmed))
            {
                // Matches three or more "-", "*" or "_" with optional spaces, such as "* * *".
                FlushParagraph();
                output.Add((new EpubContentBlock(EpubBlockKind.Divider, Array.Empty<EpubInlineSpan>()), 0, ""));
                i++;
                continue;
            }

            // --- Imagen: ![alt](ruta) en línea sola ---
            var img = StandaloneImageRegex().Match(trimmed);
            if (img.Success)
            {
                FlushParagraph();
                string alt = img.Groups["alt"].Value.Trim();
                string src = img.Groups["src"].Value.Trim();
                // http and https images are dropped with no block at all, so only local paths
                // reach ResolveLocalImage.
                if (string.IsNullOrEmpty(src) || src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                // ImagePath keeps the raw src for the resolver; a blank alt is stored as null.
                output.Add((new EpubContentBlock(EpubBlockKind.Image, Array.Empty<EpubInlineSpan>(), ImagePath: src, AltText: string.IsNullOrEmpty(alt) ? null : alt), 0, ""));
                i++;
                continue;
            }

            // --- Cita en bloque: líneas prefijadas con '>' consecutivas ---
            if (trimmed.StartsWith('>'))
            {
                FlushParagraph();
                var quoteLines = new List<string>();
                // Consecutive '>' lines are joined into one Quote block. Only one '>' is removed
                // per line, so ">> x" contributes "> x".
                while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                {
                    string ql = lines[i].TrimStart();
                    quoteLines.Add(ql[1..].TrimStart());
                    i++;
                }
                string qText = string.Join(" ", quoteLines).Trim();
                // A quote made only of bare '>' lines is dropped.
                if (!string.IsNullOrWhiteSpace(qText))
                    output.Add((new EpubContentBlock(EpubBlockKind.Quote, ParseInlines(qText)), 0, ""));
                continue;
            }

            // --- Elemento de lista: viñeta (-, *, +) o numérico (1.) ---
            var listMatch = ListItemRegex().Match(line);
            // The match runs on the untrimmed line, but indentation is discarded, so nested items
            // come out flat. "*word* text" is not an item because the marker must be followed by
            // whitespace.
            if (listMatch.Success)
            {
                FlushParagraph();
                string itemText = listMatch.Groups["text"].Value.Trim();
                if (!string.IsNullOrWhiteSpace(itemText))
                    output.Add((new EpubContentBlock(EpubBlockKind.ListItem, ParseInlines(itemText)), 0, ""));
                i++;
                continue;
            }

            // --- Línea de continuación de párrafo ---
            paraBuf.Add(line);
            i++;
        }
        // Emits any paragraph still buffered when the input ends.
        FlushParagraph();
    }

    /// <summary>
    /// Text between tokens becomes plain spans: "a **b** c" gives "a ", bold "b" and " c". The
    /// order of the alternation matters: code comes first so markers inside backticks stay literal,
    /// and *** is tried before ** and *. Links keep only their text with the link flag set; the URL
    /// is discarded. Unpaired markers, as in "a * b", stay as literal text.
    /// </summary>
    public static List<EpubInlineSpan> ParseInlines(string text)
    {
        var spans = new List<EpubInlineSpan>();
        int last = 0;

        foreach (Match m in InlineTokenRegex().Matches(text))
        {
            if (m.Index > last)
                spans.Add(new EpubInlineSpan(text[last..m.Index]));
            if (m.Groups["code"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["code"].Value, false, false, true));
            else if (m.Groups["bi"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["bi"].Value, true, true, false));
            else if (m.Groups["bold"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["bold"].Value, true, false, false));
            else if (m.Groups["bold2"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["bold2"].Value, true, false, false));
            else if (m.Groups["italic"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["italic"].Value, false, true, false));
            else if (m.Groups["italic2"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["italic2"].Value, false, true, false));
            else if (m.Groups["link"].Success)
                spans.Add(new EpubInlineSpan(m.Groups["link"].Value, false, false, false, true));
            last = m.Index + m.Length;
        }
        if (last < text.Length)
            spans.Add(new EpubInlineSpan(text[last..]));

        // Empty text yields one empty span, so the result is never an empty list.
        return spans.Count > 0 ? spans : new List<EpubInlineSpan> { new EpubInlineSpan(text) };
    }

    /// <summary>
    /// "**Uno** y [dos](u)" becomes "Uno y dos".
    /// </summary>
    private static string StripInlineMarkers(string text) =>
        string.Concat(ParseInlines(text).Select(s => s.Text)).Trim();

    // Resuelve una imagen local: ruta absoluta o relativa a la carpeta del documento.
    private static byte[]? ResolveLocalImage(string baseDir, string relPath)
    {
        // Blank input gives null, the same result as a missing file.
        if (string.IsNullOrWhiteSpace(baseDir) || string.IsNullOrWhiteSpace(relPath)) return null;
        try
        {
            // Percent-escapes are decoded, so "mi%20foto.png" finds "mi foto.png", and surrounding
            // angle brackets are removed.
            string rel = Uri.UnescapeDataString(relPath).Trim().Trim('<', '>');
            if (Path.IsPathRooted(rel))
                return File.Exists(rel) ? File.ReadAllBytes(rel) : null;

            // GetFullPath resolves ".." segments after combining the path with the document
            // folder.
            var full = Path.GetFullPath(Path.Combine(baseDir, rel));
            return File.Exists(full) ? File.ReadAllBytes(full) : null;
        }
        catch { return null; }
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")]            private static partial Regex AtxHeadingRegex();
    /// <summary>
    /// This runs on the trimmed next line, so an indented "===" still counts; three or more
    /// characters are required.
    /// </summary>
    [GeneratedRegex(@"^={3,}$")]                       private static partial Regex SetextH1Regex();
    [GeneratedRegex(@"^-{3,}$")]                       private static partial Regex SetextH2Regex();
    [GeneratedRegex(@"^(?:-\s*){3,}$|^(?:\*\s*){3,}$|^(?:_\s*){3,}$")] private static partial Regex HrRegex();
    /// <summary>
    /// The whole trimmed line must be the image; an optional quoted title is accepted and ignored,
    /// and src cannot contain spaces or ')'.
    /// </summary>
    [GeneratedRegex(@"^!\[(?<alt>[^\]]*)\]\((?<src>[^)\s]+)(?:\s+""[^""]*"")?\)$")] private static partial Regex StandaloneImageRegex();
    [GeneratedRegex(@"^\s*(?:[-*+]|\d+\.)\s+(?<text>.+)$")] private static partial Regex ListItemRegex();
    /// <summary>
    /// The capture groups exclude their own marker character, so tokens do not nest inside each
    /// other.
    /// </summary>
    [GeneratedRegex(@"`(?<code>[^`]+)`|\*\*\*(?<bi>[^*]+)\*\*\*|\*\*(?<bold>[^*]+)\*\*|__(?<bold2>[^_]+)__|\*(?<italic>[^*]+)\*|_(?<italic2>[^_]+)_|\[(?<link>[^\]]+)\]\([^)]+\)")] private static partial Regex InlineTokenRegex();
}
