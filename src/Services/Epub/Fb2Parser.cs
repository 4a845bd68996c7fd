/*
 * Turns an FB2 book, given as a plain file or a .fb2.zip archive, into a prebuilt EpubBook with
 * metadata, a cover, chapters, a table of contents and per-chapter content blocks. Open drives
 * everything: it reads the bytes, parses the XML with up to three encoding attempts, decodes every
 * base64 binary into an id-keyed dictionary and reads the description for metadata and the cover
 * id. Each body and its sections then go through ParseSection and ParseElementBlocks, which append
 * blocks to one shared list per chapter and add TOC children on the way. Inline text is flattened
 * into formatted spans by CollectInlines and WalkInlines, and the binaries dictionary stays alive
 * through the resource resolver so that image blocks can be looked up by id later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SolnoLix.Models;

namespace SolnoLix.Services.Epub;

public static partial class Fb2Parser
{
    /// <summary>
    /// Chapter indexes are always taken from chapterInfos.Count just before a chapter is added, so
    /// chapterInfos, tocItems and contents stay parallel and each chapter's index equals its
    /// position in all three lists.
    /// </summary>
    public static EpubBook Open(string filePath)
    {
        var bytes = ReadFb2Bytes(filePath);
        var doc = LoadXml(bytes) ?? throw new InvalidDataException("No se pudo leer el contenido XML del archivo FB2.");
        var root = doc.Root ?? throw new InvalidDataException("El archivo FB2 está vacío.");

        var binaries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Only direct children of the root are read, matched by local name so that any namespace
        // prefix works.
        foreach (var bin in root.Elements().Where(e => e.Name.LocalName == "binary"))
        {
            // Ids are stored without a leading '#' and without spaces, and the dictionary ignores
            // case, so an href of "#Cover.JPG" later finds a binary with id "cover.jpg".
            var id = ((string?)bin.Attribute("id") ?? "").TrimStart('#').Trim();
            if (string.IsNullOrEmpty(id)) continue;
            try
            {
                // Embedded base64 usually wraps across lines; all whitespace is removed before
                // decoding. When two binaries share an id, the later one overwrites the earlier.
                var base64 = WhitespaceRegex().Replace(bin.Value, "");
                if (string.IsNullOrEmpty(base64)) continue;
                binaries[id] = Convert.FromBase64String(base64);
            }
            catch
            {
                // Ignorar binarios corruptos o sin formato base64 válido.
            }
        }

        var baseName = GetBaseFileName(filePath);
        var (metadata, coverId) = ParseMetadata(root, baseName);

        byte[]? coverBytes = null;
        if (!string.IsNullOrEmpty(coverId))
        {
            // Even a cover id that points at a missing or corrupt binary leaves coverBytes null
            // instead of failing.
            binaries.TryGetValue(coverId.TrimStart('#'), out coverBytes);
        }

        var bodies = root.Elements().Where(e => e.Name.LocalName == "body").ToList();
        // The main body is the first body with no name attribute; when every body has a name, the
        // first body is used instead.
        var mainBody = bodies.FirstOrDefault(b => string.IsNullOrEmpty((string?)b.Attribute("name"))) ?? bodies.FirstOrDefault();

        var chapterInfos = new List<EpubChapterInfo>();
        var tocItems = new List<EpubTocItem>();
        var contents = new List<IReadOnlyList<EpubContentBlock>>();

        if (mainBody != null)
        {
            var mainSections = mainBody.Elements().Where(e => e.Name.LocalName == "section").ToList();

            // Bloques sueltos del <body> principal que no están dentro de ninguna <section>
            var preludeBlocks = new List<EpubContentBlock>();
            foreach (var child in mainBody.Elements())
            {
                if (child.Name.LocalName == "section") continue;
                // Heading level 1 and a null TOC item are used because these loose blocks form
                // their own chapter with no sub-entries.
                ParseElementBlocks(child, preludeBlocks, 1, null, 0);
            }
            if (preludeBlocks.Count > 0)
            {
                var idx = chapterInfos.Count;
                // The prelude chapter has no title element of its own, so it takes the book title,
                // or the file name when there is none.
                var title = metadata.Title ?? baseName;
                chapterInfos.Add(new EpubChapterInfo(idx, $"fb2-ch-{idx}", $"fb2://chapter/{idx}", title));
                tocItems.Add(new EpubTocItem(title, $"fb2://chapter/{idx}", idx));
                contents.Add(TrimDividers(preludeBlocks));
            }

            // Secciones top-level del <body> principal = capítulos del TOC
            foreach (var topSec in mainSections)
            {
                var idx = chapterInfos.Count;
                var blocks = new List<EpubContentBlock>();
                // When a section has no usable title, it gets a one-based fallback, so the chapter
                // at index 0 becomes "Capítulo 1".
                var title = ExtractSectionTitle(topSec) ?? $"Capítulo {idx + 1}";
                var toc = new EpubTocItem(title, $"fb2://chapter/{idx}", idx);

                ParseSection(topSec, blocks, headingLevel: 1, parentToc: toc, chapterIndex: idx);

                // A top-level section is kept when it produced blocks or titled subsections. When
                // it is skipped, idx is not consumed, so the next section reuses the same index.
                if (blocks.Count > 0 || toc.Children.Count > 0)
                {
                    chapterInfos.Add(new EpubChapterInfo(idx, $"fb2-ch-{idx}", $"fb2://chapter/{idx}", title));
                    tocItems.Add(toc);
                    contents.Add(TrimDividers(blocks));
                }
            }

            // <body> adicionales (notes, footnotes, etc.)
            foreach (var body in bodies)
            {
                if (body == mainBody) continue;
                var idx = chapterInfos.Count;
                var blocks = new List<EpubContentBlock>();
                // The title comes from the body's own title element, then its name attribute (such
                // as "notes"), then a numbered fallback.
                var title = ExtractSectionTitle(body) ?? (string?)body.Attribute("name") ?? $"Notas {idx + 1}";
                var toc = new EpubTocItem(title, $"fb2://chapter/{idx}", idx);

                foreach (var child in body.Elements())
                {
                    if (child.Name.LocalName == "section")
                        ParseSection(child, blocks, headingLevel: 2, parentToc: toc, chapterIndex: idx);
                    else
                        ParseElementBlocks(child, blocks, 1, toc, idx);
                }

                // Unlike main sections, an extra body is kept only when it produced blocks; TOC
                // children alone are not enough.
                if (blocks.Count > 0)
                {
                    chapterInfos.Add(new EpubChapterInfo(idx, $"fb2-ch-{idx}", $"fb2://chapter/{idx}", title));
                    tocItems.Add(toc);
                    contents.Add(TrimDividers(blocks));
                }
            }
        }

        if (chapterInfos.Count == 0)
        {
            // A book with no readable content still gets one empty chapter, so the result never
            // has zero chapters.
            chapterInfos.Add(new EpubChapterInfo(0, "fb2-ch-0", "fb2://chapter/0", metadata.Title ?? baseName));
            tocItems.Add(new EpubTocItem(metadata.Title ?? baseName, "fb2://chapter/0", 0));
            contents.Add([]);
        }

        // metadata.Title already falls back to the file name, but a whitespace-only title is also
        // replaced here.
        var bookTitle = !string.IsNullOrWhiteSpace(metadata.Title) ? metadata.Title! : baseName;

        return EpubBook.CreatePrebuilt(
            filePath: filePath,
            title: bookTitle,
            metadata: metadata,
            coverBytes: coverBytes,
            chapters: chapterInfos,
            toc: tocItems,
            chapterBlocks: contents,
            resourceResolver: id =>
            {
                // Resource ids are normalised the same way as at load time, so "#img1" and "img1"
                // both resolve, and unknown ids give null.
                var clean = id.Trim().TrimStart('#');
                return binaries.TryGetValue(clean, out var b) ? b : null;
            });
    }

    private static byte[] ReadFb2Bytes(string filePath)
    {
        // The name is checked for the compound ".fb2.zip" ending; every other path is read
        // directly as XML bytes.
        if (filePath.EndsWith(".fb2.zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(filePath);
            // Directory entries have an empty Name and are skipped. The first .fb2 entry is
            // preferred, and the first .xml entry is used only when no .fb2 exists.
            var entry = zip.Entries.FirstOrDefault(e =>
                    !string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".fb2", StringComparison.OrdinalIgnoreCase))
                ?? zip.Entries.FirstOrDefault(e =>
                    !string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("El archivo .fb2.zip no contiene ningún fichero .fb2.");
            using var stream = entry.Open();
            // The buffer is pre-sized to the entry's uncompressed length, with at least 1024
            // bytes, to cut down on regrowth during the copy.
            using var ms = new MemoryStream((int)Math.Max(1024, entry.Length));
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        return File.ReadAllBytes(filePath);
    }

    /// <summary>
    /// Each attempt parses from the same byte array, and null is returned only after all three
    /// attempts throw, which Open turns into an InvalidDataException.
    /// </summary>
    private static XDocument? LoadXml(byte[] bytes)
    {
        // Ignoring DTDs lets files with a DOCTYPE load instead of being rejected by the default
        // prohibit setting.
        var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
        try
        {
            // Intento 1: Intentar cargar el XML con el parser nativo de .NET
            // Éste respeta nativamente la codificación declarada en el encabezado del XML (UTF-8, Windows-1251, KOI8-R, etc.)
            using var ms = new MemoryStream(bytes, writable: false);
            using var reader = XmlReader.Create(ms, readerSettings);
            return XDocument.Load(reader, LoadOptions.None);
        }
        catch
        {
            // Intento 2: Intentar con los proveedores de codificación de CodePages registrados explícitamente
            try
            {
                // On .NET Core, legacy code pages such as Windows-1251 are only available after
                // this provider is registered, so the same parse is retried with it in place.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                using var ms = new MemoryStream(bytes, writable: false);
                using var reader = XmlReader.Create(ms, readerSettings);
                return XDocument.Load(reader, LoadOptions.None);
            }
            catch
            {
                // Intento 3: Como último recurso, decodificar manualmente a UTF-8 eliminando la cabecera <?xml ... encoding="..."?>
                try
                {
                    var xmlStr = Encoding.UTF8.GetString(bytes);
                    // The bytes are already decoded as UTF-8 at this point, so the encoding
                    // attribute is removed from the declaration to keep it from contradicting the
                    // decoded text.
                    xmlStr = XmlEncodingAttrRegex().Replace(xmlStr, "");
                    using var strReader = new StringReader(xmlStr);
                    using var reader = XmlReader.Create(strReader, readerSettings);
                    return XDocument.Load(reader, LoadOptions.None);
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Returns the cover href separately because the cover bytes must be taken from the binaries
    /// dictionary built in Open.
    /// </summary>
    private static (ComicMetadata Metadata, string? CoverId) ParseMetadata(XElement root, string fallbackTitle)
    {
        var description = root.Elements().FirstOrDefault(e => e.Name.LocalName == "description");
        var titleInfo = description?.Elements().FirstOrDefault(e => e.Name.LocalName == "title-info");
        var publishInfo = description?.Elements().FirstOrDefault(e => e.Name.LocalName == "publish-info");

        var title = titleInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "book-title")?.Value.Trim();
        var authors = titleInfo?.Elements()
            .Where(e => e.Name.LocalName == "author")
            .Select(a =>
            {
                // Name parts are joined in first, middle, last order with empty ones dropped, so
                // an author with only first and last name gives "Ivan Petrov"; the nickname is
                // used only when all three are missing.
                var parts = new[]
                {
                    a.Elements().FirstOrDefault(x => x.Name.LocalName == "first-name")?.Value.Trim(),
                    a.Elements().FirstOrDefault(x => x.Name.LocalName == "middle-name")?.Value.Trim(),
                    a.Elements().FirstOrDefault(x => x.Name.LocalName == "last-name")?.Value.Trim()
                }.Where(p => !string.IsNullOrEmpty(p));
                var full = string.Join(" ", parts);
                if (string.IsNullOrEmpty(full))
                    full = a.Elements().FirstOrDefault(x => x.Name.LocalName == "nickname")?.Value.Trim() ?? "";
                return full;
            })
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        var publisher = publishInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "publisher")?.Value.Trim();
        int? year = null;
        // The publish-info year is preferred. The title-info date is used only when that element
        // is absent, because an empty year element yields "" and not null.
        var yearStr = publishInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "year")?.Value.Trim()
                      ?? titleInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "date")?.Value.Trim();
        // Only the first four characters are parsed, so "2004-05-01" gives 2004, while "12" or "c.
        // 1900" leave the year null.
        if (!string.IsNullOrWhiteSpace(yearStr) && yearStr!.Length >= 4 && int.TryParse(yearStr[..4], out var y))
            year = y;

        var annotationEl = titleInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "annotation");
        var summary = annotationEl != null ? NormalizeWhitespace(annotationEl.Value) : null;

        var coverpage = titleInfo?.Elements().FirstOrDefault(e => e.Name.LocalName == "coverpage");
        // Descendants is used because the image can sit below intermediate elements inside
        // coverpage.
        var cover = coverpage?.Descendants().FirstOrDefault(e => e.Name.LocalName == "image");
        var coverId = GetHrefAttribute(cover);

        var metadata = new ComicMetadata
        {
            Title = !string.IsNullOrWhiteSpace(title) ? title : fallbackTitle,
            Writer = (authors != null && authors.Count > 0) ? string.Join(", ", authors) : null,
            Publisher = publisher,
            Year = year,
            Summary = summary
        };
        return (metadata, coverId);
    }

    private static string? ExtractSectionTitle(XElement sectionOrBody)
    {
        var titleEl = sectionOrBody.Elements().FirstOrDefault(e => e.Name.LocalName == "title");
        if (titleEl == null) return null;
        // Child elements, usually several p lines, are joined with spaces so that lines do not run
        // together. Text placed directly inside the title, with no child elements, is picked up by
        // the fallback to the whole value.
        var text = NormalizeWhitespace(string.Join(" ", titleEl.Elements().Select(e => e.Value)));
        if (string.IsNullOrWhiteSpace(text))
        {
            text = NormalizeWhitespace(titleEl.Value);
        }
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static void ParseSection(
        XElement sec,
        List<EpubContentBlock> blocks,
        int headingLevel,
        EpubTocItem? parentToc,
        int chapterIndex)
    {
        foreach (var child in sec.Elements())
        {
            var ln = child.Name.LocalName;
            if (ln == "section")
            {
                var title = ExtractSectionTitle(child);
                EpubTocItem? subToc = null;
                if (!string.IsNullOrWhiteSpace(title) && parentToc != null)
                {
                    subToc = new EpubTocItem(title!, $"fb2://chapter/{chapterIndex}", chapterIndex);
                    parentToc.Children.Add(subToc);
                }
                // Nesting deepens the heading level but caps it at 3, so levels go 1, 2, 3, 3 for
                // ever deeper sections. Untitled subsections add no TOC entry, and their own
                // titled children attach to the nearest titled ancestor.
                ParseSection(child, blocks, Math.Min(3, headingLevel + 1), subToc ?? parentToc, chapterIndex);
            }
            else
            {
                ParseElementBlocks(child, blocks, headingLevel, parentToc, chapterIndex);
            }
        }
    }

    /// <summary>
    /// Elements of any other local name produce no blocks. Every TOC entry created in a chapter
    /// points at the chapter as a whole, not at a position inside it.
    /// </summary>
    private static void ParseElementBlocks(
        XElement el,
        List<EpubContentBlock> blocks,
        int headingLevel,
        EpubTocItem? subToc,
        int chapterIndex)
    {
        var name = el.Name.LocalName;

        if (name == "title")
        {
            // The heading kind follows the section depth: a title at level 1 or below becomes
            // Heading1, level 2 becomes Heading2, and deeper levels become Heading3.
            var kind = headingLevel switch
            {
                <= 1 => EpubBlockKind.Heading1,
                2 => EpubBlockKind.Heading2,
                _ => EpubBlockKind.Heading3
            };
            var text = NormalizeWhitespace(string.Join(" ", el.Elements().Select(e => e.Value)));
            if (string.IsNullOrWhiteSpace(text))
                text = NormalizeWhitespace(el.Value);
            if (!string.IsNullOrWhiteSpace(text))
                blocks.Add(new EpubContentBlock(kind, [new EpubInlineSpan(text, Bold: true, Italic: false, Code: false, Underline: false)]));
        }
        else if (name == "subtitle")
        {
            var spans = CollectInlines(el);
            if (spans.Count > 0)
                blocks.Add(new EpubContentBlock(EpubBlockKind.Heading3, spans));
        }
        else if (name == "p")
        {
            var spans = CollectInlines(el);
            if (spans.Count > 0)
                blocks.Add(new EpubContentBlock(EpubBlockKind.Paragraph, spans));

            // Recoger imágenes inline dentro del párrafo
            foreach (var img in el.Descendants().Where(d => d.Name.LocalName == "image"))
            {
                TryAddImage(img, blocks);
            }
        }
        else if (name == "epigraph" || name == "cite")
        {
            foreach (var child in el.Elements())
            {
                // Inside epigraphs and citations, paragraphs and the author line become quote
                // blocks, poems are parsed as stanzas, and any other child is dropped.
                if (child.Name.LocalName == "p" || child.Name.LocalName == "text-author")
                {
                    var spans = CollectInlines(child);
                    if (spans.Count > 0)
                        blocks.Add(new EpubContentBlock(EpubBlockKind.Quote, spans));
                }
                else if (child.Name.LocalName == "poem")
                {
                    ParsePoem(child, blocks);
                }
            }
        }
        else if (name == "poem")
        {
            ParsePoem(el, blocks);
        }
        else if (name == "text-author")
        {
            var spans = CollectInlines(el);
            if (spans.Count > 0)
                blocks.Add(new EpubContentBlock(EpubBlockKind.Quote, spans));
        }
        else if (name == "empty-line")
        {
            // A divider is added only after a non-divider block, which prevents leading and
            // doubled dividers. Trailing ones are removed later by TrimDividers.
            if (blocks.Count > 0 && blocks[^1].Kind != EpubBlockKind.Divider)
                blocks.Add(new EpubContentBlock(EpubBlockKind.Divider, []));
        }
        else if (name == "image")
        {
            TryAddImage(el, blocks);
        }
    }

    private static void ParsePoem(XElement poem, List<EpubContentBlock> blocks)
    {
        foreach (var stanza in poem.Elements().Where(e => e.Name.LocalName == "stanza"))
        {
            var stanzaSpans = new List<EpubInlineSpan>();
            var verses = stanza.Elements().Where(e => e.Name.LocalName == "v").ToList();
            // The verses of a stanza form one quote block, with a "\n" span inserted only between
            // non-empty verses, so three verses give verse, break, verse, break, verse.
            for (int i = 0; i < verses.Count; i++)
            {
                var vSpans = CollectInlines(verses[i]);
                if (vSpans.Count > 0)
                {
                    if (stanzaSpans.Count > 0)
                    {
                        stanzaSpans.Add(new EpubInlineSpan("\n", Bold: false, Italic: true, Code: false, Underline: false));
                    }
                    stanzaSpans.AddRange(vSpans);
                }
            }
            if (stanzaSpans.Count > 0)
                blocks.Add(new EpubContentBlock(EpubBlockKind.Quote, stanzaSpans));
        }
    }

    private static void TryAddImage(XElement imgEl, List<EpubContentBlock> blocks)
    {
        var href = GetHrefAttribute(imgEl);
        if (string.IsNullOrWhiteSpace(href)) return;
        // The image block keeps the bare id, and the resource resolver accepts that same form.
        var id = href.Trim().TrimStart('#');
        if (string.IsNullOrEmpty(id)) return;
        var alt = (string?)imgEl.Attribute("alt");
        blocks.Add(new EpubContentBlock(EpubBlockKind.Image, [], id, alt));
    }

    private static string? GetHrefAttribute(XElement? el)
    {
        if (el == null) return null;
        // The attribute is matched by local name alone, so xlink:href, l:href or any other prefix
        // is found.
        return el.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
    }

    private static List<EpubInlineSpan> CollectInlines(XElement root)
    {
        var list = new List<EpubInlineSpan>();
        WalkInlines(root, false, false, false, false, list);

        // Only the outer edges of the first and last spans are trimmed, which keeps the spaces
        // between inner spans; spans left empty by this are then dropped.
        if (list.Count > 0)
            list[0] = list[0] with { Text = list[0].Text.TrimStart() };
        if (list.Count > 0)
            list[^1] = list[^1] with { Text = list[^1].Text.TrimEnd() };

        return list.Where(s => !string.IsNullOrEmpty(s.Text)).ToList();
    }

    private static void WalkInlines(
        XElement el,
        bool bold,
        bool italic,
        bool code,
        bool underline,
        List<EpubInlineSpan> list)
    {
        foreach (var node in el.Nodes())
        {
            if (node is XText t)
            {
                // Whitespace runs collapse to a single space but leading and trailing spaces are
                // kept, so adjacent spans such as "a " and "bold" still read with a space between
                // them.
                var text = SpaceRegex().Replace(t.Value, " ");
                if (!string.IsNullOrEmpty(text))
                    list.Add(new EpubInlineSpan(text, bold, italic, code, underline));
            }
            else if (node is XElement e)
            {
                // Formatting flags are inherited down the tree and only ever turned on, so
                // emphasis inside strong yields spans that are both bold and italic.
                var ln = e.Name.LocalName.ToLowerInvariant();
                if (ln == "image")
                    continue;

                var childBold = bold || ln is "strong" or "b";
                var childItalic = italic || ln is "emphasis" or "i" or "em";
                var childCode = code || ln == "code";
                // Link elements carry no target here; their text is only marked as underlined.
                var childUnderline = underline || ln == "a";

                WalkInlines(e, childBold, childItalic, childCode, childUnderline, list);
            }
        }
    }

    private static List<EpubContentBlock> TrimDividers(List<EpubContentBlock> blocks)
    {
        // The list is modified in place and the same instance is returned.
        while (blocks.Count > 0 && blocks[0].Kind == EpubBlockKind.Divider)
            blocks.RemoveAt(0);
        while (blocks.Count > 0 && blocks[^1].Kind == EpubBlockKind.Divider)
            blocks.RemoveAt(blocks.Count - 1);
        return blocks;
    }

    private static string GetBaseFileName(string filePath)
    {
        if (filePath.EndsWith(".fb2.zip", StringComparison.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(filePath);
            var endLen = ".fb2.zip".Length;
            // Removing the eight-character compound extension turns "Book.fb2.zip" into "Book",
            // where GetFileNameWithoutExtension would give "Book.fb2".
            return name[..(name.Length - endLen)];
        }
        return Path.GetFileNameWithoutExtension(filePath);
    }

    /// <summary>
    /// Collapses every whitespace run, including line breaks, to one space and trims the ends.
    /// </summary>
    private static string NormalizeWhitespace(string text) =>
        SpaceRegex().Replace(text, " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpaceRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"encoding\s*=\s*[""'][^""']*[""']", RegexOptions.IgnoreCase)]
    private static partial Regex XmlEncodingAttrRegex();
}
