/*
 * Loads a book into one object with its title, metadata, cover, chapter list and table of
 * contents. For EPUB, Open indexes the zip entries by normalized, case-insensitive path, finds the
 * OPF package through container.xml, and builds the manifest, the spine chapters, a nav or NCX
 * table of contents, the cover and a comic-like check. Other formats go to their parsers, which
 * call CreatePrebuilt with chapter blocks already parsed and an optional resource resolver.
 * Chapter content is read lazily through ReadChapterBlocks, ReadChapterHtml and then
 * ReadResourceBytes, and zip reads share _zipLock with Dispose so the archive is never closed
 * during a read.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using SolnoLix.Models;

namespace SolnoLix.Services.Epub;

public sealed partial class EpubBook : IDisposable
{
    /// <summary>
    /// Null for prebuilt books; otherwise owned by this instance and closed only in Dispose.
    /// </summary>
    private readonly ZipArchive? _archive;
    /// <summary>
    /// Keys are normalized paths, with forward slashes and no leading slash, compared
    /// case-insensitively; if two entries normalize to the same key, the later one in archive order
    /// wins.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry>? _entryMap;
    /// <summary>
    /// Taken by every zip read and by Dispose, so an entry stream is not opened on a closed
    /// archive.
    /// </summary>
    private readonly object _zipLock = new();
    /// <summary>
    /// When set, ReadChapterBlocks returns these lists by chapter index and parses no HTML.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyList<EpubContentBlock>>? _prebuiltChapterBlocks;
    /// <summary>
    /// When set, ReadResourceBytes passes every path to it and never uses the zip map.
    /// </summary>
    private readonly Func<string, byte[]?>? _resourceResolver;
    /// <summary>
    /// Set only under _zipLock; ReadResourceBytes checks it both before and after taking the lock.
    /// </summary>
    private bool _disposed;

    public string FilePath { get; }
    public string Title { get; }
    public ComicMetadata Metadata { get; }
    public byte[]? CoverBytes { get; }
    public IReadOnlyList<EpubChapterInfo> Chapters { get; }
    public IReadOnlyList<EpubTocItem> Toc { get; }
    public bool IsComicLike { get; }
    public IReadOnlyList<string> ComicImageEntries { get; }

    private EpubBook(
        ZipArchive? archive,
        Dictionary<string, ZipArchiveEntry>? entryMap,
        string filePath,
        string title,
        ComicMetadata metadata,
        byte[]? coverBytes,
        IReadOnlyList<EpubChapterInfo> chapters,
        IReadOnlyList<EpubTocItem> toc,
        bool isComicLike,
        IReadOnlyList<string> comicImageEntries,
        IReadOnlyList<IReadOnlyList<EpubContentBlock>>? prebuiltChapterBlocks = null,
        Func<string, byte[]?>? resourceResolver = null)
    {
        _archive = archive;
        _entryMap = entryMap;
        FilePath = filePath;
        Title = title;
        Metadata = metadata;
        CoverBytes = coverBytes;
        Chapters = chapters;
        Toc = toc;
        IsComicLike = isComicLike;
        ComicImageEntries = comicImageEntries;
        _prebuiltChapterBlocks = prebuiltChapterBlocks;
        _resourceResolver = resourceResolver;
    }

    /// <summary>Crea un libro con contenido ya parseado (FB2 u otros formatos).</summary>
    internal static EpubBook CreatePrebuilt(
        string filePath,
        string title,
        ComicMetadata metadata,
        byte[]? coverBytes,
        IReadOnlyList<EpubChapterInfo> chapters,
        IReadOnlyList<EpubTocItem> toc,
        IReadOnlyList<IReadOnlyList<EpubContentBlock>> chapterBlocks,
        Func<string, byte[]?>? resourceResolver = null) =>
        new(null, null, filePath, title, metadata, coverBytes, chapters, toc, false,
            Array.Empty<string>(), chapterBlocks, resourceResolver);

    /// <summary>Abre cualquier formato soportado según la extensión del archivo.</summary>
    public static EpubBook OpenDocument(string filePath)
    {
        // Checked before Path.GetExtension, which returns ".zip" for "book.fb2.zip" and would send
        // that file to the throw arm.
        if (filePath.EndsWith(".fb2.zip", StringComparison.OrdinalIgnoreCase))
            return Fb2Parser.Open(filePath);

        // Lowercased so the switch matches any casing; a path with no extension gives "" and
        // throws NotSupportedException.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".fb2" => Fb2Parser.Open(filePath),
            ".md" or ".markdown" => MarkdownBookParser.Open(filePath),
            ".txt" => TextBookParser.Open(filePath),
            ".epub" => Open(filePath),
            _ => throw new NotSupportedException($"Formato no soportado: {Path.GetExtension(filePath)}"),
        };
    }

    public static EpubBook Open(string filePath)
    {
        // On success the archive stays open for the book's lifetime; the catch below closes it on
        // any failure.
        var archive = ZipFile.OpenRead(filePath);
        try
        {
            var entryMap = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                var normalized = NormalizePath(entry.FullName);
                if (!string.IsNullOrEmpty(normalized))
                    entryMap[normalized] = entry;
            }

            var opfPath = FindOpfPath(entryMap);
            // ReadXml returns null for a missing, empty or malformed OPF, and that null is turned
            // into InvalidDataException here.
            var opfDoc = ReadXml(entryMap, opfPath)
                         ?? throw new InvalidDataException("No se pudo leer el paquete OPF del archivo EPUB.");
            var packageEl = opfDoc.Root
                            ?? throw new InvalidDataException("El archivo OPF del EPUB está vacío.");

            // Matched by local name, so any namespace prefix on the package elements is accepted.
            var metadataEl = packageEl.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
            var manifestEl = packageEl.Elements().FirstOrDefault(e => e.Name.LocalName == "manifest");
            var spineEl = packageEl.Elements().FirstOrDefault(e => e.Name.LocalName == "spine");

            // Maps manifest id to its href resolved against the OPF directory, its media type and
            // its properties.
            var manifest = new Dictionary<string, (string Href, string MediaType, string Properties)>(StringComparer.OrdinalIgnoreCase);
            string? navHref = null;
            string? ncxHref = null;
            string? coverHref = null;

            if (manifestEl != null)
            {
                foreach (var item in manifestEl.Elements().Where(e => e.Name.LocalName == "item"))
                {
                    var id = (string?)item.Attribute("id") ?? "";
                    var href = (string?)item.Attribute("href") ?? "";
                    var media = (string?)item.Attribute("media-type") ?? "";
                    var props = (string?)item.Attribute("properties") ?? "";
                    // Items without an id or href are skipped; with a duplicate id the later item
                    // overwrites the earlier one.
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(href))
                        continue;

                    // Example: opfPath "OEBPS/content.opf" and href "Text/ch1.xhtml" give
                    // "OEBPS/Text/ch1.xhtml".
                    var abs = ResolveRelativePath(opfPath, href);
                    manifest[id] = (abs, media, props);

                    // The null checks keep the first manifest item that carries each property.
                    var propList = props.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (propList.Contains("nav", StringComparer.OrdinalIgnoreCase) && navHref == null)
                        navHref = abs;
                    if (propList.Contains("cover-image", StringComparer.OrdinalIgnoreCase) && coverHref == null)
                        coverHref = abs;
                    if (string.Equals(media, "application/x-dtbncx+xml", StringComparison.OrdinalIgnoreCase) && ncxHref == null)
                        ncxHref = abs;
                }
            }

            // Fallback for EPUB 2 packages: the spine's toc attribute names the NCX item's
            // manifest id.
            if (ncxHref == null)
            {
                var tocId = spineEl?.Attribute("toc")?.Value;
                if (tocId != null && tocId.Length > 0 && manifest.TryGetValue(tocId, out var tocItem))
                    ncxHref = tocItem.Href;
            }

            var canonicalMeta = ParseMetadata(metadataEl, Path.GetFileNameWithoutExtension(filePath));

            // Second cover choice: a meta element named "cover" whose content is a manifest id.
            if (coverHref == null && metadataEl != null)
            {
                var coverMetaId = metadataEl.Elements()
                    .FirstOrDefault(e => e.Name.LocalName == "meta" &&
                                         string.Equals((string?)e.Attribute("name"), "cover", StringComparison.OrdinalIgnoreCase))
                    ?.Attribute("content")?.Value;
                if (!string.IsNullOrEmpty(coverMetaId) && manifest.TryGetValue(coverMetaId, out var coverItem))
                    coverHref = coverItem.Href;
            }

            // Last resort: the first image item whose file name contains "cover"; with no match,
            // FirstOrDefault yields a default tuple whose Href is null, so coverHref stays null.
            if (coverHref == null)
            {
                coverHref = manifest.Values
                    .FirstOrDefault(m => m.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) &&
                                         Path.GetFileNameWithoutExtension(m.Href).Contains("cover", StringComparison.OrdinalIgnoreCase))
                    .Href;
            }

            // A cover href with no matching entry leaves the bytes null, and the first comic image
            // may fill them later.
            var coverBytes = coverHref != null ? ReadBytesStatic(entryMap, coverHref) : null;

            // Itemrefs without an idref are dropped; Cast only removes the nullability.
            var spineRefs = spineEl == null
                ? null
                : spineEl.Elements()
                    .Where(e => e.Name.LocalName == "itemref")
                    .Select(e => (string?)e.Attribute("idref"))
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Cast<string>()
                    .ToList();

            if (spineRefs == null)
                spineRefs = new List<string>();

            var chapters = new List<EpubChapterInfo>();
            var hrefToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var index = 0;
            foreach (var idRef in spineRefs)
            {
                // Spine refs missing from the manifest are skipped without advancing index, so
                // chapter indexes stay dense from 0.
                if (!manifest.TryGetValue(idRef, out var item))
                    continue;

                var href = StripFragment(item.Href);
                // A file listed twice in the spine maps to its first position, so TOC links to it
                // point at that chapter.
                if (!hrefToIndex.ContainsKey(href))
                    hrefToIndex[href] = index;
                chapters.Add(new EpubChapterInfo(index, idRef, href, Path.GetFileNameWithoutExtension(href)));
                index++;
            }

            var toc = new List<EpubTocItem>();
            // The nav document is preferred; the NCX is read only when no nav exists or the nav
            // gave no entries.
            if (navHref != null)
                toc = ParseNavToc(entryMap, navHref, hrefToIndex);

            if (toc.Count == 0 && ncxHref != null)
                toc = ParseNcxToc(entryMap, ncxHref, hrefToIndex);

            // Títulos reales de capítulo a partir del índice (nav/ncx) cuando existan.
            var titleByChapter = new Dictionary<int, string>();
            // Walks the tree depth-first in document order; the first non-blank title for each
            // chapter wins, and entries with index -1, which link to no spine file, are ignored.
            void CollectTitles(IEnumerable<EpubTocItem> items)
            {
                foreach (var t in items)
                {
                    if (t.ChapterIndex >= 0 && !titleByChapter.ContainsKey(t.ChapterIndex) &&
                        !string.IsNullOrWhiteSpace(t.Title))
                        titleByChapter[t.ChapterIndex] = t.Title;
                    CollectTitles(t.Children);
                }
            }
            CollectTitles(toc);

            // Every chapter's file-name title is replaced, either by its TOC title or by a 1-based
            // label, so index 0 becomes "Capítulo 1".
            for (var i = 0; i < chapters.Count; i++)
            {
                if (titleByChapter.TryGetValue(i, out var tocTitle))
                    chapters[i] = chapters[i] with { Title = tocTitle };
                else
                    chapters[i] = chapters[i] with { Title = $"Capítulo {i + 1}" };
            }

            // A flat TOC is built from the chapters, so Toc is empty only when there are no
            // chapters.
            if (toc.Count == 0)
            {
                foreach (var ch in chapters)
                    toc.Add(new EpubTocItem(ch.Title, ch.Href, ch.Index));
            }

            // Reads every chapter file once at open time, so large books take longer to open.
            var comicDetection = DetectComicLike(entryMap, chapters);
            var isComicLike = comicDetection.IsComicLike;
            var comicImageEntries = comicDetection.Images;

            // Images are listed only when the book is judged comic-like, so the first page image
            // becomes the cover only in that case.
            if (coverBytes == null && comicImageEntries.Count > 0)
                coverBytes = ReadBytesStatic(entryMap, comicImageEntries[0]);

            // ParseMetadata returns an empty title when the element exists but is blank, so the
            // file name is used here as well.
            var titleFromMeta = string.IsNullOrWhiteSpace(canonicalMeta.Title)
                ? Path.GetFileNameWithoutExtension(filePath)
                : canonicalMeta.Title;

            return new EpubBook(archive, entryMap, filePath, titleFromMeta, canonicalMeta, coverBytes, chapters, toc, isComicLike, comicImageEntries);
        }
        catch
        {
            // Closes the file on any failure, then rethrows the original exception.
            archive.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Out-of-range indexes, or a prebuilt list shorter than Chapters, yield an empty list; EPUB
    /// chapters are parsed again on every call, with no cache.
    /// </summary>
    public IReadOnlyList<EpubContentBlock> ReadChapterBlocks(int chapterIndex)
    {
        if (chapterIndex < 0 || chapterIndex >= Chapters.Count)
            return Array.Empty<EpubContentBlock>();

        if (_prebuiltChapterBlocks != null && chapterIndex >= _prebuiltChapterBlocks.Count)
            return Array.Empty<EpubContentBlock>();

        return _prebuiltChapterBlocks != null
            ? _prebuiltChapterBlocks[chapterIndex]
            : EpubHtmlParser.Parse(ReadChapterHtml(chapterIndex), Chapters[chapterIndex].Href);
    }

    /// <summary>
    /// Bytes are always decoded as UTF-8; a missing resource or an invalid index yields "".
    /// </summary>
    public string ReadChapterHtml(int chapterIndex)
    {
        if (chapterIndex < 0 || chapterIndex >= Chapters.Count)
            return "";

        var bytes = ReadResourceBytes(Chapters[chapterIndex].Href);
        return bytes != null
            ? Encoding.UTF8.GetString(bytes)
            : "";
    }

    /// <summary>
    /// A resolver receives the argument as given; for the zip, the fragment is removed and the path
    /// normalized again before lookup.
    /// </summary>
    public byte[]? ReadResourceBytes(string normalizedPath)
    {
        if (_disposed)
            return null;

        if (_resourceResolver != null)
            return _resourceResolver(normalizedPath);

        if (_entryMap == null)
            return null;

        var path = NormalizePath(StripFragment(normalizedPath));
        lock (_zipLock)
        {
            // Second check, because Dispose may have run while this call waited for the lock.
            if (_disposed)
                return null;
            return ReadBytesStatic(_entryMap, path);
        }
    }

    /// <summary>
    /// Percent-decodes the href, drops its fragment and turns backslashes into slashes. Example:
    /// base "OEBPS/Text/ch1.xhtml" with "../Images/a%20b.png#p" combines to "OEBPS/Text/../Images/a
    /// b.png" and resolves to "OEBPS/Images/a b.png". A base ending in '/' is treated as a
    /// directory, a leading '/' in the href means the archive root, and ".." steps above the root
    /// are dropped.
    /// </summary>
    public static string ResolveRelativePath(string baseFileOrDir, string relativeHref)
    {
        var href = StripFragment(Uri.UnescapeDataString(relativeHref)).Replace('\\', '/');
        if (href.StartsWith('/'))
            return NormalizePath(href);

        var baseDir = baseFileOrDir.EndsWith('/') ? baseFileOrDir : GetDirectory(baseFileOrDir);
        var combined = string.IsNullOrEmpty(baseDir) ? href : $"{baseDir}/{href}";
        var parts = combined.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var stack = new List<string>();
        foreach (var part in parts)
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                if (stack.Count > 0)
                    stack.RemoveAt(stack.Count - 1);
                continue;
            }
            stack.Add(part);
        }

        return string.Join('/', stack);
    }

    /// <summary>
    /// Uses the first rootfile's full-path from container.xml; otherwise the first key ending in
    /// ".opf" in dictionary order; otherwise it throws.
    /// </summary>
    private static string FindOpfPath(Dictionary<string, ZipArchiveEntry> entryMap)
    {
        var container = ReadXml(entryMap, "META-INF/container.xml");
        var rootfile = container?.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile");
        var fullPath = rootfile?.Attribute("full-path")?.Value;
        if (!string.IsNullOrWhiteSpace(fullPath))
            return NormalizePath(fullPath);

        var opf = entryMap.Keys.FirstOrDefault(k => k.EndsWith(".opf", StringComparison.OrdinalIgnoreCase));
        return opf ?? throw new InvalidDataException("No se encontró el archivo OPF dentro del EPUB.");
    }

    /// <summary>
    /// Each field is the trimmed text of the first child with that local name, compared
    /// case-insensitively. The year is parsed from the first four characters: "2019-05-01" gives
    /// 2019, while "May 2019" gives no year.
    /// </summary>
    private static ComicMetadata ParseMetadata(XElement? metadataEl, string fallbackTitle)
    {
        if (metadataEl == null)
            return new ComicMetadata { Title = fallbackTitle };

        int? year = null;
        string? WhenText(string localName) =>
            metadataEl.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value.Trim();

        var dateRaw = WhenText("date");
        if (!string.IsNullOrWhiteSpace(dateRaw) && dateRaw.Length >= 4 && int.TryParse(dateRaw[..4], out var y))
            year = y;

        return new ComicMetadata
        {
            Title = WhenText("title") ?? fallbackTitle,
            Writer = WhenText("creator"),
            Publisher = WhenText("publisher"),
            Year = year,
            Summary = StripHtmlTags(WhenText("description") ?? ""),
        };
    }

    /// <summary>
    /// Prefers a nav element with any attribute named type, such as epub:type, equal to "toc", then
    /// falls back to the first nav; only its direct ol child is read.
    /// </summary>
    private static List<EpubTocItem> ParseNavToc(
        Dictionary<string, ZipArchiveEntry> entryMap,
        string navPath,
        Dictionary<string, int> hrefToChapter)
    {
        var doc = ReadXml(entryMap, navPath);
        if (doc?.Root == null)
            return new List<EpubTocItem>();

        var navEl = doc.Descendants()
                        .FirstOrDefault(e => e.Name.LocalName == "nav" &&
                                             e.Attributes().Any(a => a.Name.LocalName == "type" &&
                                                                      string.Equals(a.Value, "toc", StringComparison.OrdinalIgnoreCase)))
                    ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "nav");
        var listEl = navEl?.Elements().FirstOrDefault(e => e.Name.LocalName == "ol");
        if (listEl == null)
            return new List<EpubTocItem>();

        var result = new List<EpubTocItem>();
        foreach (var li in listEl.Elements().Where(e => e.Name.LocalName == "li"))
        {
            var item = ParseNavLi(li, navPath, hrefToChapter);
            if (item != null)
                result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Takes the title from an a element, or else a span; a span has no href, so the entry gets
    /// index -1. An entry with a blank title returns null, which also drops its whole nested list.
    /// </summary>
    private static EpubTocItem? ParseNavLi(
        XElement li,
        string navPath,
        Dictionary<string, int> hrefToChapter)
    {
        var anchor = li.Elements().FirstOrDefault(e => e.Name.LocalName == "a");
        if (anchor == null)
            anchor = li.Elements().FirstOrDefault(e => e.Name.LocalName == "span");

        var title = anchor is not null ? NormalizeWhitespace(anchor.Value) : "";
        var href = (string?)anchor?.Attribute("href") ?? "";
        var resolved = string.IsNullOrEmpty(href) ? "" : ResolveRelativePath(navPath, href);
        var chapterIndex = hrefToChapter.TryGetValue(StripFragment(resolved), out var idx) ? idx : -1;

        EpubTocItem? item = string.IsNullOrWhiteSpace(title) ? null : new EpubTocItem(title, resolved, chapterIndex);
        var childOl = li.Elements().FirstOrDefault(e => e.Name.LocalName == "ol");
        if (item != null && childOl != null)
        {
            foreach (var child in childOl.Elements().Where(e => e.Name.LocalName == "li"))
            {
                var childItem = ParseNavLi(child, navPath, hrefToChapter);
                if (childItem != null)
                    item.Children.Add(childItem);
            }
        }

        return item;
    }

    /// <summary>
    /// The navMap must be a direct child of the NCX root, or the result is empty.
    /// </summary>
    private static List<EpubTocItem> ParseNcxToc(
        Dictionary<string, ZipArchiveEntry> entryMap,
        string ncxPath,
        Dictionary<string, int> hrefToChapter)
    {
        var doc = ReadXml(entryMap, ncxPath);
        var navMap = doc?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "navMap");
        if (navMap == null)
            return new List<EpubTocItem>();

        var result = new List<EpubTocItem>();
        foreach (var navPoint in navMap.Elements().Where(e => e.Name.LocalName == "navPoint"))
        {
            var item = ParseNavPoint(navPoint, ncxPath, hrefToChapter);
            if (item != null)
                result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// As in the nav parser, a navPoint with a blank label is dropped together with all its
    /// children.
    /// </summary>
    private static EpubTocItem? ParseNavPoint(
        XElement np,
        string ncxPath,
        Dictionary<string, int> hrefToChapter)
    {
        var labelEl = np.Elements().FirstOrDefault(e => e.Name.LocalName == "navLabel");
        var title = labelEl?.Elements().FirstOrDefault(e => e.Name.LocalName == "text")?.Value;
        var contentEl = np.Elements().FirstOrDefault(e => e.Name.LocalName == "content");
        var src = (string?)contentEl?.Attribute("src") ?? "";
        var resolved = string.IsNullOrEmpty(src) ? "" : ResolveRelativePath(ncxPath, src);
        var chapterIndex = hrefToChapter.TryGetValue(StripFragment(resolved), out var idx) ? idx : -1;

        var cleanTitle = NormalizeWhitespace(title ?? "");
        if (string.IsNullOrWhiteSpace(cleanTitle))
            return null;

        var item = new EpubTocItem(cleanTitle, resolved, chapterIndex);
        foreach (var child in np.Elements().Where(e => e.Name.LocalName == "navPoint"))
        {
            var childItem = ParseNavPoint(child, ncxPath, hrefToChapter);
            if (childItem != null)
                item.Children.Add(childItem);
        }

        return item;
    }

    /// <summary>
    /// Needs at least two distinct images. Then the book is comic-like if the average visible text
    /// per chapter is under 80 characters, or if at least 70% of chapters hold images and the total
    /// text is under 120 characters per chapter. Example: 10 chapters, 8 with images and 1000
    /// characters in all give an average of 100, which fails the first test, but a ratio of 0.8 and
    /// 1000 &lt; 1200 pass the second. Chapters whose file is missing still count in both divisors.
    /// </summary>
    private static (bool IsComicLike, List<string> Images) DetectComicLike(
        Dictionary<string, ZipArchiveEntry> entryMap,
        List<EpubChapterInfo> chapters)
    {
        if (chapters.Count == 0)
            return (false, new List<string>());

        var images = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalVisibleChars = 0;
        var imageHeavyChapters = 0;

        foreach (var ch in chapters)
        {
            var bytes = ReadBytesStatic(entryMap, ch.Href);
            if (bytes == null)
                continue;
            var html = Encoding.UTF8.GetString(bytes);
            var chapterImages = ExtractImageSources(html, ch.Href, entryMap);
            if (chapterImages.Count > 0)
            {
                imageHeavyChapters++;
                foreach (var img in chapterImages)
                {
                    if (seen.Add(img))
                        images.Add(img);
                }
            }

            totalVisibleChars += GetVisibleBodyTextLength(html);
        }

        if (images.Count < 2)
            return (false, new List<string>());

        var averageVisibleChars = totalVisibleChars / (double)chapters.Count;
        var imageHeavyRatio = imageHeavyChapters / (double)chapters.Count;
        var result = averageVisibleChars < 80 || (imageHeavyRatio >= 0.7 && totalVisibleChars < chapters.Count * 120);
        return (result, result ? images : new List<string>());
    }

    /// <summary>
    /// Keeps the sources of img and SVG image tags that resolve to an existing entry with an image
    /// extension, in document order; data URIs are skipped, and duplicates are removed by the
    /// caller.
    /// </summary>
    private static List<string> ExtractImageSources(
        string html,
        string chapterHref,
        Dictionary<string, ZipArchiveEntry> entryMap)
    {
        var images = new List<string>();
        foreach (Match m in ImgSrcRegex().Matches(html))
        {
            var src = m.Groups["src"].Value;
            if (string.IsNullOrWhiteSpace(src) || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                continue;
            var resolved = ResolveRelativePath(chapterHref, src);
            if (!entryMap.ContainsKey(resolved))
                continue;
            if (SolnoLix.Services.Sources.ComicSourceHelpers.IsImageFile(resolved))
                images.Add(resolved);
        }

        return images;
    }

    /// <summary>
    /// Uses the body content, or the whole text if there is no body; scripts and styles are
    /// removed, tags become spaces, entities are decoded and whitespace is collapsed before
    /// counting.
    /// </summary>
    private static int GetVisibleBodyTextLength(string html)
    {
        var body = BodyRegex().Match(html);
        var bodyHtml = body.Success ? body.Groups[1].Value : html;
        bodyHtml = ScriptStyleRegex().Replace(bodyHtml, " ");
        bodyHtml = HtmlTagRegex().Replace(bodyHtml, " ");
        bodyHtml = System.Net.WebUtility.HtmlDecode(bodyHtml);
        return NormalizeWhitespace(bodyHtml).Length;
    }

    /// <summary>
    /// Any load exception is swallowed and gives null, like a missing or empty entry.
    /// </summary>
    private static XDocument? ReadXml(Dictionary<string, ZipArchiveEntry> entryMap, string path)
    {
        var bytes = ReadBytesStatic(entryMap, path);
        if (bytes == null || bytes.Length == 0)
            return null;

        try
        {
            using var ms = new MemoryStream(bytes);
            return XDocument.Load(ms, LoadOptions.None);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The path is normalized here, so callers may pass raw hrefs. Entries whose declared length is
    /// negative or above Array.MaxLength give null.
    /// </summary>
    private static byte[]? ReadBytesStatic(Dictionary<string, ZipArchiveEntry> entryMap, string path)
    {
        var key = NormalizePath(path);
        if (!entryMap.TryGetValue(key, out var entry))
            return null;
        if (entry.Length < 0 || entry.Length > Array.MaxLength)
            return null;

        var length = (int)entry.Length;
        using var stream = entry.Open();
        using var ms = new MemoryStream(Math.Max(256, length));
        var buffer = new byte[81920];
        int read;
        // Reads no more than the declared length and stops early if the stream ends, so the result
        // can be shorter than declared.
        while (ms.Length < length &&
               (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - ms.Length))) > 0)
        {
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Leaves "." and ".." segments and letter case unchanged; only ResolveRelativePath collapses
    /// segments.
    /// </summary>
    private static string NormalizePath(string path) =>
        path.Replace('\\', '/').TrimStart('/');

    private static string StripFragment(string href)
    {
        var i = href.IndexOf('#');
        return i < 0 ? href : href[..i];
    }

    /// <summary>
    /// "OEBPS/content.opf" gives "OEBPS"; "content.opf", or a slash at position 0, gives "".
    /// </summary>
    private static string GetDirectory(string normalizedPath)
    {
        var slash = normalizedPath.LastIndexOf('/');
        return slash <= 0 ? "" : normalizedPath[..slash];
    }

    /// <summary>
    /// Tags are replaced before entities are decoded, so an encoded tag such as "&amp;lt;b&amp;gt;"
    /// stays as visible text.
    /// </summary>
    private static string StripHtmlTags(string html) =>
        NormalizeWhitespace(System.Net.WebUtility.HtmlDecode(HtmlTagRegex().Replace(html, " ")));

    private static string NormalizeWhitespace(string text) =>
        WhitespaceRegex().Replace(text, " ").Trim();

    /// <summary>
    /// Can be called more than once. Taking the lock waits for any zip read in progress, and after
    /// this ReadResourceBytes returns null even when a resolver is set.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        lock (_zipLock)
        {
            if (_disposed)
                return;
            _disposed = true;
            _archive?.Dispose();
        }
    }

    /// <summary>
    /// Captures, in the group "src", the first quoted src, xlink:href or href attribute in an img
    /// or image tag.
    /// </summary>
    [GeneratedRegex("<(?:img|image)\\b[^>]*(?:src|xlink:href|href)\\s*=\\s*[\"'](?<src>[^\"']+)[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex ImgSrcRegex();

    /// <summary>
    /// The lazy match stops at the first closing body tag.
    /// </summary>
    [GeneratedRegex("<body\\b[^>]*>(.*?)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BodyRegex();

    /// <summary>
    /// The backreference makes a script block end only at a closing script tag, and a style block
    /// only at a closing style tag.
    /// </summary>
    [GeneratedRegex("<(script|style)\\b[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptStyleRegex();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex HtmlTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
