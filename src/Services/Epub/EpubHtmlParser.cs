/*
 * Turns chapter HTML into a flat list of EpubContentBlock values and groups those blocks into
 * pages. Parse first tries to load the markup as XML, raw and then after a regex sanitizing pass,
 * and walks the body recursively with ExtractBlocks; WalkInlines carries bold, italic, code and
 * underline flags down into EpubInlineSpan values, and TrimInlines merges and trims them. If
 * loading fails or yields no blocks, a regex fallback strips tags and emits unstyled paragraphs.
 * PaginateBlocks fills pages greedily against a target height, using a caller-supplied measure or
 * EstimateBlockHeight, and splits paragraphs across pages through TrySplitParagraphToFit's binary
 * search over word tokens. SplitInlinesAtCharIndex separately cuts a span list at a character
 * offset.
 */
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace SolnoLix.Services.Epub;

public static partial class EpubHtmlParser
{
    /// <summary>Parses chapter HTML into styled content blocks.</summary>
    public static IReadOnlyList<EpubContentBlock> Parse(string html, string chapterHref)
    {
        // Null, empty or whitespace-only input yields an empty list, not one empty paragraph.
        if (string.IsNullOrWhiteSpace(html))
        {
            return [];
        }

        // Structured parsing first (headings, emphasis, blockquotes).
        var doc = TryLoadXDocument(html);
        if (doc?.Root is { } root)
        {
            // The first element whose local name is body, in any case or namespace, is walked; a
            // document without one is walked from its root element.
            var body = doc.Descendants().FirstOrDefault(e =>
                e.Name.LocalName.Equals("body", StringComparison.OrdinalIgnoreCase)) ?? root;
            var blocks = new List<EpubContentBlock>();
            ExtractBlocks(body, chapterHref, blocks, inQuote: false);
            // A successful XML load that produces no blocks falls through to the regex path
            // instead of returning an empty list.
            if (blocks.Count > 0)
            {
                return blocks;
            }
        }

        // Plain-text fallback for malformed or non-XML chapter HTML.
        var bodyMatch = BodyOnlyRegex().Match(html);
        // Without a body match the whole input, head included, is processed; script and style
        // elements and their contents are then removed so their code text does not become
        // paragraphs.
        var content = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;
        content = ScriptStyleRegex().Replace(content, "");

        // Closing block tags and any br tag act as boundaries, e.g. "<p>a</p><p>b</p>" splits into
        // "<p>a", "<p>b" and "", and each piece loses its remaining tags next.
        var paragraphs = ParagraphSplitRegex().Split(content);
        var result = new List<EpubContentBlock>();
        foreach (var paragraph in paragraphs)
        {
            // Tags become a space before entity decoding so words in adjacent tags stay apart, and
            // an encoded "&lt;b&gt;" survives as literal text rather than being stripped; empty
            // pieces are dropped below.
            var text = WebUtility.HtmlDecode(TagRegex().Replace(paragraph, " "));
            text = NormalizeText(text);
            if (!string.IsNullOrWhiteSpace(text))
            {
                result.Add(new EpubContentBlock(EpubBlockKind.Paragraph, [new EpubInlineSpan(text)]));
            }
        }

        return result;
    }

    /// <summary>Groups blocks into book pages that fit the measured reading height.</summary>
    public static IReadOnlyList<IReadOnlyList<EpubContentBlock>> PaginateBlocks(
        IReadOnlyList<EpubContentBlock> blocks,
        double usableHeight,
        double contentWidth,
        double fontSize,
        double lineHeight,
        Func<IReadOnlyList<EpubContentBlock>, double>? measurePageHeight = null)
    {
        // An empty chapter still yields exactly one empty page, so the result always holds at
        // least one page.
        if (blocks.Count == 0)
        {
            return [Array.Empty<EpubContentBlock>()];
        }

        // The target height never drops below 140 and the width never below 260, whatever the
        // caller measured; two units of the usable height are held back.
        var targetHeight = Math.Max(140, usableHeight - 2);
        var usableWidth = Math.Max(260, contentWidth);
        var pages = new List<IReadOnlyList<EpubContentBlock>>();
        var current = new List<EpubContentBlock>();

        // A caller's measure wins when given; otherwise each block's estimate is summed with 12
        // added between consecutive blocks, e.g. estimates 60 and 40 measure 60 + 40 + 12 = 112.
        double MeasureCandidate(IReadOnlyList<EpubContentBlock> candidate) =>
            measurePageHeight?.Invoke(candidate)
            ?? candidate.Select((b, index) =>
                    EstimateBlockHeight(b, usableWidth, fontSize, lineHeight, targetHeight) + (index > 0 ? 12 : 0))
                .Sum();

        // A queue lets the tail of a split paragraph be handled before the remaining blocks; each
        // step measures the whole candidate page rather than adding increments.
        var queue = new Queue<EpubContentBlock>(blocks);
        while (queue.Count > 0)
        {
            var block = queue.Dequeue();
            var candidate = new List<EpubContentBlock>(current.Count + 1);
            candidate.AddRange(current);
            candidate.Add(block);
            var candidateHeight = MeasureCandidate(candidate);

            // Greedy fill: a block that keeps the page within the target joins it.
            if (candidateHeight <= targetHeight)
            {
                current.Add(block);
                continue;
            }

            // Room left on the current page; an empty page has the whole target.
            var remainingHeight = current.Count > 0
                ? targetHeight - MeasureCandidate(current)
                : targetHeight;

            // Only paragraphs are split, and only when about 1.4 lines of room remain; with font
            // size 16 and line height 1.5 that is 16 * 1.5 * 1.4 = 33.6. With an empty page this
            // branch also splits an oversized paragraph.
            if (block.Kind == EpubBlockKind.Paragraph &&
                remainingHeight >= fontSize * lineHeight * 1.4 &&
                TrySplitParagraphToFit(current, block, targetHeight, MeasureCandidate, out var head, out var tail))
            {
                // The head closes the page and the tail goes to the front of a rebuilt queue, so
                // it opens the next page ahead of all later blocks.
                current.Add(head);
                pages.Add(current);
                current = [];
                var newQueue = new Queue<EpubContentBlock>();
                newQueue.Enqueue(tail);
                while (queue.Count > 0)
                {
                    newQueue.Enqueue(queue.Dequeue());
                }
                queue = newQueue;
                continue;
            }

            // Reached when the block could not be split here: the current page is closed and the
            // block starts a fresh page.
            if (current.Count > 0)
            {
                pages.Add(current);
                current = [];

                // A paragraph taller than a whole page is split against an empty page; its head
                // fills a page alone and its tail is queued first again, so a long paragraph can
                // span several pages.
                if (block.Kind == EpubBlockKind.Paragraph &&
                    MeasureCandidate([block]) > targetHeight &&
                    TrySplitParagraphToFit([], block, targetHeight, MeasureCandidate, out var head2, out var tail2))
                {
                    current.Add(head2);
                    pages.Add(current);
                    current = [];
                    var newQueue = new Queue<EpubContentBlock>();
                    newQueue.Enqueue(tail2);
                    while (queue.Count > 0)
                    {
                        newQueue.Enqueue(queue.Dequeue());
                    }
                    queue = newQueue;
                    continue;
                }

                // If no split is possible the block opens the new page even though it overflows
                // it.
                current.Add(block);
            }
            else
            {
                // Single oversized block; keep on its own page.
                current.Add(block);
            }
        }

        // The final partial page is kept.
        if (current.Count > 0)
        {
            pages.Add(current);
        }

        return pages;
    }

    /// <summary>
    /// Both outs default to the original block, so the return value must be checked before using
    /// them. Tokens alternate between whitespace runs and non-whitespace runs, each tied to its
    /// source span so styling survives the cut.
    /// </summary>
    private static bool TrySplitParagraphToFit(
        IReadOnlyList<EpubContentBlock> existingBlocks,
        EpubContentBlock block,
        double maxPageHeight,
        Func<IReadOnlyList<EpubContentBlock>, double> measurePage,
        out EpubContentBlock head,
        out EpubContentBlock tail)
    {
        head = block;
        tail = block;
        var tokens = new List<(string Text, EpubInlineSpan Source)>();
        foreach (var span in block.Inlines)
        {
            // Split on whitespace boundaries while preserving spans.
            var index = 0;
            while (index < span.Text.Length)
            {
                var start = index;
                var isSpace = char.IsWhiteSpace(span.Text[index]);
                while (index < span.Text.Length && char.IsWhiteSpace(span.Text[index]) == isSpace)
                {
                    index++;
                }

                // Example: span text "ab  cd" gives tokens "ab", "  " and "cd"; a token never
                // crosses a span boundary.
                tokens.Add((span.Text[start..index], span));
            }
        }

        // Fewer than four tokens, roughly two words, are never split.
        if (tokens.Count < 4)
        {
            return false;
        }

        // Binary search for the largest prefix that still fits on the current page.
        var lo = 1;
        var hi = tokens.Count - 1;
        var bestCount = 0;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            var candidateHead = BuildBlockFromTokens(tokens, 0, mid);
            var testPage = new List<EpubContentBlock>(existingBlocks.Count + 1);
            testPage.AddRange(existingBlocks);
            testPage.Add(candidateHead);
            if (measurePage(testPage) <= maxPageHeight)
            {
                bestCount = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // Zero means not even the first token fits beside the blocks already on the page.
        if (bestCount <= 0 || bestCount >= tokens.Count)
        {
            return false;
        }

        // Do not end the head on trailing whitespace tokens.
        var splitIndex = bestCount;
        // Stepping back over whitespace makes the head end on a word; the skipped whitespace
        // starts the tail, where TrimInlines removes it.
        while (splitIndex > 1 && string.IsNullOrWhiteSpace(tokens[splitIndex - 1].Text))
        {
            splitIndex--;
        }

        var headBlock = BuildBlockFromTokens(tokens, 0, splitIndex);
        var tailBlock = BuildBlockFromTokens(tokens, splitIndex, tokens.Count);
        // Trimming can empty either side when it holds only whitespace, in which case no split is
        // made.
        if (headBlock.Inlines.Count == 0 || tailBlock.Inlines.Count == 0)
        {
            return false;
        }

        // Only the head is marked ContinuesOnNextPage; the tail carries the default value of its
        // constructor.
        head = headBlock with { ContinuesOnNextPage = true };
        tail = tailBlock;
        return true;
    }

    /// <summary>
    /// Rebuilds a paragraph from tokens in [start, end), each copied from its source span with only
    /// Text changed; TrimInlines then rejoins neighbouring tokens of equal styling and trims the
    /// ends.
    /// </summary>
    private static EpubContentBlock BuildBlockFromTokens(
        List<(string Text, EpubInlineSpan Source)> tokens,
        int start,
        int end)
    {
        var spans = new List<EpubInlineSpan>();
        for (var i = start; i < end; i++)
        {
            var (text, source) = tokens[i];
            spans.Add(source with { Text = text });
        }

        return new EpubContentBlock(EpubBlockKind.Paragraph, TrimInlines(spans));
    }

    /// <summary>
    /// Heuristic height used when no measure is supplied: images take min(420, 65% of the page)
    /// plus 16, and dividers a fixed 26.
    /// </summary>
    private static double EstimateBlockHeight(
        EpubContentBlock block,
        double usableWidth,
        double fontSize,
        double lineHeight,
        double usableHeight)
    {
        if (block.Kind == EpubBlockKind.Image)
        {
            return Math.Min(420, usableHeight * 0.65) + 16;
        }

        if (block.Kind == EpubBlockKind.Divider)
        {
            return 26;
        }

        var scale = block.Kind switch
        {
            EpubBlockKind.Heading1 => 1.55,
            EpubBlockKind.Heading2 => 1.32,
            EpubBlockKind.Heading3 => 1.15,
            _ => 1.0
        };
        var effectiveFont = fontSize * scale;
        // A character is taken as 0.52 of the scaled font size wide.
        var charWidth = effectiveFont * 0.52;
        var indent = block.Kind is EpubBlockKind.Quote or EpubBlockKind.ListItem ? 24 : 0;
        // Quote and list blocks lose 24 of width to indentation, and a line holds at least 18
        // characters. Example: font 16, plain paragraph, width 520 gives 520 / 8.32 = 62
        // characters per line.
        var charsPerLine = Math.Max(18, (int)((usableWidth - indent) / charWidth));
        var totalChars = 0;
        foreach (var span in block.Inlines)
        {
            totalChars += span.Text.Length;
        }

        var newlineCount = block.Inlines.Sum(static span => span.Text.Count(static c => c is '\n'));
        // Continuing the example, 130 characters need ceil(130 / 62) = 3 lines, plus one per
        // newline from br; an empty block still counts as one line.
        var estimatedLines = Math.Max(1, (int)Math.Ceiling((double)Math.Max(1, totalChars) / charsPerLine) + newlineCount);
        var lineBlock = estimatedLines * (effectiveFont * lineHeight);
        // At line height 1.5 the example gives 3 * 24 = 72 plus a 12 margin, 84; headings use a 20
        // margin.
        var margin = block.Kind is EpubBlockKind.Heading1 or EpubBlockKind.Heading2 or EpubBlockKind.Heading3 ? 20 : 12;
        return lineBlock + margin;
    }

    /// <summary>
    /// Parses the raw text, then the sanitized text, and returns null if both throw, which sends
    /// Parse to its regex fallback; any exception type is caught. DtdProcessing.Ignore skips
    /// DOCTYPE declarations instead of failing on them.
    /// </summary>
    private static XDocument? TryLoadXDocument(string html)
    {
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using var stringReader = new StringReader(html);
            using var reader = XmlReader.Create(stringReader, settings);
            return XDocument.Load(reader, LoadOptions.None);
        }
        catch
        {
            try
            {
                var sanitized = SanitizeHtmlToXml(html);
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                using var stringReader = new StringReader(sanitized);
                using var reader = XmlReader.Create(stringReader, settings);
                return XDocument.Load(reader, LoadOptions.None);
            }
            catch
            {
                return null;
            }
        }
    }

    private static string SanitizeHtmlToXml(string html)
    {
        // DOCTYPE declarations are dropped before the entity and void-tag rewrites.
        html = DoctypeRegex().Replace(html, "");
        // XML knows only its five predefined entities, which are kept, so known HTML names become
        // numeric character references. Any other name becomes a single space so the second parse
        // does not fail on it.
        html = EntityRegex().Replace(html, match =>
        {
            var name = match.Groups[1].Value;
            return HtmlNamedEntities.TryGetValue(name, out var replacement)
                ? replacement
                : name is "amp" or "lt" or "gt" or "quot" or "apos" ? match.Value : " ";
        });
        // Unclosed void tags become self-closing, e.g. "<br>" becomes "<br />"; tags already
        // ending in "/>" are kept, and only br, hr, img, meta and link are touched.
        html = VoidTagRegex().Replace(html, match =>
        {
            var tag = match.Value;
            return tag.EndsWith("/>", StringComparison.Ordinal) ? tag : tag[..^1] + " />";
        });

        return html;
    }

    /// <summary>
    /// Recursive walk that appends blocks in document order. Loose text and unrecognised inline
    /// elements build up in pendingInlines until a block element or the end of the parent flushes
    /// them as one Paragraph, or one Quote inside a blockquote.
    /// </summary>
    private static void ExtractBlocks(XElement parent, string chapterHref, List<EpubContentBlock> blocks, bool inQuote)
    {
        var pendingInlines = new List<EpubInlineSpan>();

        void FlushPending()
        {
            if (pendingInlines.Count == 0)
            {
                return;
            }

            var trimmed = TrimInlines(pendingInlines);
            if (trimmed.Count > 0)
            {
                blocks.Add(new EpubContentBlock(inQuote ? EpubBlockKind.Quote : EpubBlockKind.Paragraph, trimmed));
            }

            pendingInlines.Clear();
        }

        foreach (var node in parent.Nodes())
        {
            // Text is whitespace-collapsed but not trimmed here; trimming happens on flush so
            // spaces between inline pieces survive.
            if (node is XText text)
            {
                var normalized = NormalizeInlineText(text.Value);
                if (!string.IsNullOrEmpty(normalized))
                {
                    pendingInlines.Add(new EpubInlineSpan(normalized));
                }

                continue;
            }

            if (node is not XElement element)
            {
                continue;
            }

            var tag = element.Name.LocalName.ToLowerInvariant();
            // Matching uses the lowercased local name, so case and namespace prefixes do not
            // matter.
            switch (tag)
            {
                case "script":
                case "style":
                case "head":
                    continue;
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                // h4, h5 and h6 all map to Heading3 below.
                case "h6":
                    FlushPending();
                    // Headings, list items and paragraphs take all nested text through
                    // CollectInlines, so block elements nested inside them are flattened into
                    // inline text.
                    var headingInlines = CollectInlines(element);
                    if (headingInlines.Count > 0)
                    {
                        var level = tag switch
                        {
                            "h1" => EpubBlockKind.Heading1,
                            "h2" => EpubBlockKind.Heading2,
                            _ => EpubBlockKind.Heading3
                        };
                        blocks.Add(new EpubContentBlock(level, headingInlines));
                    }

                    continue;
                case "blockquote":
                    FlushPending();
                    // Inside a blockquote, loose text and p children become Quote blocks, while
                    // headings, list items and images keep their own kinds.
                    ExtractBlocks(element, chapterHref, blocks, inQuote: true);
                    continue;
                case "li":
                    FlushPending();
                    var listInlines = CollectInlines(element);
                    if (listInlines.Count > 0)
                    {
                        blocks.Add(new EpubContentBlock(EpubBlockKind.ListItem, listInlines));
                    }

                    continue;
                case "hr":
                    FlushPending();
                    blocks.Add(new EpubContentBlock(EpubBlockKind.Divider, []));
                    continue;
                case "image":
                case "img":
                    FlushPending();
                    TryAddImageBlock(element, chapterHref, blocks);
                    continue;
                case "p":
                    FlushPending();
                    // WalkInlines skips images, so images inside a paragraph are emitted as
                    // separate Image blocks after its text, in descendant order.
                    var embeddedImages = element.Descendants()
                        .Where(d => d.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase) ||
                                    d.Name.LocalName.Equals("image", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    var paraInlines = CollectInlines(element);
                    if (paraInlines.Count > 0)
                    {
                        blocks.Add(new EpubContentBlock(
                            inQuote ? EpubBlockKind.Quote : EpubBlockKind.Paragraph,
                            paraInlines));
                    }

                    foreach (var imgEl in embeddedImages)
                    {
                        TryAddImageBlock(imgEl, chapterHref, blocks);
                    }

                    continue;
                case "figure":
                case "aside":
                case "main":
                case "ul":
                case "ol":
                case "figcaption":
                case "div":
                case "svg":
                case "section":
                case "article":
                    // Container elements only recurse with the current inQuote; flushing first
                    // keeps earlier loose text ahead of the container's blocks.
                    FlushPending();
                    ExtractBlocks(element, chapterHref, blocks, inQuote);
                    continue;
                default:
                    // Any other element, such as span or a link, adds its styled inline text to
                    // the pending run.
                    var inlineFromChild = CollectInlines(element);
                    if (inlineFromChild.Count > 0)
                    {
                        pendingInlines.AddRange(inlineFromChild);
                    }

                    continue;
            }
        }

        FlushPending();
    }

    private static void TryAddImageBlock(XElement el, string chapterHref, List<EpubContentBlock> blocks)
    {
        // Uses src, else the first attribute with local name href in any namespace, as on an SVG
        // image element.
        var src = (string?)el.Attribute("src") ??
                  (string?)el.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
        // Missing, blank and data: sources add no block at all.
        if (string.IsNullOrWhiteSpace(src) || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The chapter href and the raw source are passed to EpubBook.ResolveRelativePath, whose
        // result is stored as the image path; alt may be null.
        var resolved = EpubBook.ResolveRelativePath(chapterHref, src);
        var alt = (string?)el.Attribute("alt");
        blocks.Add(new EpubContentBlock(EpubBlockKind.Image, [], resolved, alt));
    }

    private static List<EpubInlineSpan> CollectInlines(XElement root)
    {
        var spans = new List<EpubInlineSpan>();
        // Collection starts with every styling flag off.
        WalkInlines(root, bold: false, italic: false, code: false, underline: false, spans);
        return TrimInlines(spans);
    }

    /// <summary>
    /// Flags are OR-ed on the way down, so nesting accumulates and is never cleared by inner tags:
    /// &lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt; gives one bold italic span.
    /// </summary>
    private static void WalkInlines(XElement el, bool bold, bool italic, bool code, bool underline, List<EpubInlineSpan> list)
    {
        foreach (var node in el.Nodes())
        {
            if (node is XText text)
            {
                var normalized = NormalizeInlineText(text.Value);
                if (!string.IsNullOrEmpty(normalized))
                {
                    list.Add(new EpubInlineSpan(normalized, bold, italic, code, underline));
                }

                continue;
            }

            if (node is not XElement child)
            {
                continue;
            }

            var tag = child.Name.LocalName.ToLowerInvariant();
            // Image, script and style content is dropped in inline context.
            if (tag is "img" or "image" or "script" or "style")
            {
                continue;
            }

            if (tag == "br")
            {
                // A br becomes a literal newline span with the current styling;
                // EstimateBlockHeight counts these as extra lines.
                list.Add(new EpubInlineSpan("\n", bold, italic, code, underline));
                continue;
            }

            var nextBold = bold || tag is "b" or "strong";
            var nextItalic = italic || tag is "i" or "em" or "cite";
            var nextCode = code || tag is "code" or "kbd" or "samp";
            var nextUnderline = underline || tag == "u";
            WalkInlines(child, nextBold, nextItalic, nextCode, nextUnderline, list);
        }
    }

    /// <summary>
    /// Returns a new list: empty spans are skipped, neighbours with identical styling are joined,
    /// and the outer ends are trimmed. Example: "  Hello" and " world " of equal style become
    /// "Hello world".
    /// </summary>
    private static List<EpubInlineSpan> TrimInlines(List<EpubInlineSpan> spans)
    {
        if (spans.Count == 0)
        {
            return [];
        }

        // Merge adjacent spans with identical styling.
        var merged = new List<EpubInlineSpan>();
        foreach (var span in spans)
        {
            if (string.IsNullOrEmpty(span.Text))
            {
                continue;
            }

            if (merged.Count > 0)
            {
                var last = merged[^1];
                if (last.Bold == span.Bold && last.Italic == span.Italic && last.Code == span.Code &&
                    last.Underline == span.Underline)
                {
                    merged[^1] = last with { Text = last.Text + span.Text };
                    continue;
                }
            }

            merged.Add(span);
        }

        if (merged.Count > 0)
        {
            merged[0] = merged[0] with { Text = merged[0].Text.TrimStart() };
        }

        if (merged.Count > 0)
        {
            merged[^1] = merged[^1] with { Text = merged[^1].Text.TrimEnd() };
        }

        // A span emptied by trimming is removed.
        return merged.Where(static s => !string.IsNullOrEmpty(s.Text)).ToList();
    }

    /// <summary>
    /// Character positions count across all spans, starting with an optional unstyled prefix span.
    /// A negative index puts everything after the cut and an index past the end puts everything
    /// before it.
    /// </summary>
    public static (IReadOnlyList<EpubInlineSpan> Before, IReadOnlyList<EpubInlineSpan> After) SplitInlinesAtCharIndex(
        IReadOnlyList<EpubInlineSpan> inlines,
        int charIndex,
        string? prefix = null)
    {
        var flat = new List<EpubInlineSpan>();
        if (!string.IsNullOrEmpty(prefix))
        {
            flat.Add(new EpubInlineSpan(prefix));
        }

        flat.AddRange(inlines);

        var before = new List<EpubInlineSpan>();
        var after = new List<EpubInlineSpan>();
        var remaining = Math.Max(0, charIndex);

        foreach (var span in flat)
        {
            if (remaining <= 0)
            {
                after.Add(span);
                continue;
            }

            if (remaining >= span.Text.Length)
            {
                before.Add(span);
                remaining -= span.Text.Length;
                continue;
            }

            // The span at the cut is divided and both halves keep its styling. Example: bold
            // "Hello " and plain "world" at index 8 give before "Hello " and "wo", after "rld".
            var left = span.Text[..remaining];
            var right = span.Text[remaining..];
            if (!string.IsNullOrEmpty(left))
            {
                before.Add(span with { Text = left });
            }

            if (!string.IsNullOrEmpty(right))
            {
                after.Add(span with { Text = right });
            }

            remaining = 0;
        }

        // Whitespace is trimmed only at the cut, from the last span before it and the first span
        // after it.
        if (before.Count > 0)
        {
            before[^1] = before[^1] with { Text = before[^1].Text.TrimEnd() };
        }

        if (after.Count > 0)
        {
            after[0] = after[0] with { Text = after[0].Text.TrimStart() };
        }

        return (
            before.Where(static s => !string.IsNullOrEmpty(s.Text)).ToList(),
            after.Where(static s => !string.IsNullOrEmpty(s.Text)).ToList());
    }

    /// <summary>
    /// Whitespace runs, newlines included, collapse to one space without trimming, so source line
    /// breaks never survive; only br produces "\n".
    /// </summary>
    private static string NormalizeInlineText(string text) =>
        InlineSpaceRegex().Replace(text, " ");

    /// <summary>
    /// Same collapse as NormalizeInlineText, plus a trim at both ends, for the fallback paragraphs.
    /// </summary>
    private static string NormalizeText(string text) =>
        InlineSpaceRegex().Replace(text, " ").Trim();

    [System.Text.RegularExpressions.GeneratedRegex("\\s+")]
    private static partial System.Text.RegularExpressions.Regex InlineSpaceRegex();

    [System.Text.RegularExpressions.GeneratedRegex("<!DOCTYPE[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex DoctypeRegex();

    /// <summary>
    /// Only alphabetic names match, so numeric references such as those in the table below pass
    /// through unchanged.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("&([a-zA-Z]+);")]
    private static partial System.Text.RegularExpressions.Regex EntityRegex();

    [System.Text.RegularExpressions.GeneratedRegex("<(br|hr|img|meta|link)\\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex VoidTagRegex();

    /// <summary>
    /// Lookup is case-sensitive, so a name in other casing is not found and becomes a space.
    /// </summary>
    private static readonly Dictionary<string, string> HtmlNamedEntities = new(StringComparer.Ordinal)
    {
        ["nbsp"] = "&#160;",
        ["mdash"] = "&#8212;",
        ["ndash"] = "&#8211;",
        ["hellip"] = "&#8230;",
        ["ldquo"] = "&#8220;",
        ["rdquo"] = "&#8221;",
        ["lsquo"] = "&#8216;",
        ["rsquo"] = "&#8217;",
        ["laquo"] = "&#171;",
        ["raquo"] = "&#187;",
        ["copy"] = "&#169;",
        ["reg"] = "&#174;",
        ["trade"] = "&#8482;",
        ["bull"] = "&#8226;",
        ["middot"] = "&#183;",
        ["times"] = "&#215;",
        ["divide"] = "&#247;",
        ["euro"] = "&#8364;"
    };

    /// <summary>
    /// Lazy and Singleline, so the capture spans line breaks and stops at the first closing body
    /// tag.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<body\\b[^>]*>(.*?)</body>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex BodyOnlyRegex();

    [System.Text.RegularExpressions.GeneratedRegex("<(script|style)\\b[^>]*>.*?</\\1>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex ScriptStyleRegex();

    /// <summary>
    /// Splits after closing p, div, heading, li and blockquote tags, and at any br form.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("</(?:p|div|h[1-6]|li|blockquote|br)\\s*>|<br\\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ParagraphSplitRegex();

    /// <summary>
    /// Removes any tag, including comments without a "&gt;" inside them.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<[^>]+>")]
    private static partial System.Text.RegularExpressions.Regex TagRegex();
}
