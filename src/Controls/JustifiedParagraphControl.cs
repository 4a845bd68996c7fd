using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SolnoLix.Services.Epub;

namespace SolnoLix.Controls;

/// <summary>
/// A paragraph of styled runs (bold, italic, underline, code) laid out as justified lines of a
/// fixed width. The last line stays ragged unless the paragraph continues on the next page; the
/// prefix (a list bullet) stands before the first line. It lays itself out when built, so it
/// measures while detached, and selects text with the mouse.
/// </summary>
public sealed partial class JustifiedParagraphControl : Control
{
    private static readonly IBrush SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x4A, 0x90, 0xE2));
    private static readonly FontFamily CodeFamily = EpubFontService.MonoFallback;

    /// <summary>One styled piece of a word, placed on a line; Start indexes the paragraph's text.</summary>
    private sealed record Piece(FormattedText Text, Typeface Face, string Chars, int Start, int Line, double X);

    private readonly List<Piece> _pieces = new();
    private readonly string _text;
    private readonly FormattedText? _prefix;
    private readonly double _lineHeight;
    private readonly double _fontSize;
    private readonly int _lineCount;
    private int _anchor = -1;
    private int _caret = -1;

    public event Action? SelectionStarted;

    public bool HasSelection => _anchor >= 0 && _caret != _anchor;

    public string? SelectedText => HasSelection
        ? _text[Math.Min(_anchor, _caret)..Math.Max(_anchor, _caret)]
        : null;

    public JustifiedParagraphControl(
        IReadOnlyList<EpubInlineSpan> inlines, FontFamily fontFamily, double fontSize, double lineHeightPx,
        FontWeight baseWeight, IBrush foreground, double width, Thickness margin, string? prefix, bool continuesOnNextPage)
    {
        Width = width;
        Margin = margin;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        _lineHeight = lineHeightPx;
        _fontSize = fontSize;

        Typeface Face(EpubInlineSpan style) => new(style.Code ? CodeFamily : fontFamily,
            style.Italic ? FontStyle.Italic : FontStyle.Normal,
            style.Bold ? FontWeight.Bold : baseWeight);

        FormattedText Format(string s, EpubInlineSpan style)
        {
            var ft = new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face(style), fontSize, foreground);
            if (style.Underline) ft.SetTextDecorations(TextDecorations.Underline);
            return ft;
        }

        // Words are runs of non-space characters; a word may join pieces of several styles. A line
        // break in the text ("\n") starts a new line at the word after it.
        var words = new List<List<(string Chars, EpubInlineSpan Style)>>();
        var breaks = new HashSet<int>();
        var gap = true;
        foreach (var span in inlines)
        {
            foreach (Match m in TokenRegex().Matches(span.Text))
            {
                if (char.IsWhiteSpace(m.Value[0]))
                {
                    if (m.Value.Contains('\n')) breaks.Add(words.Count);
                    gap = true;
                    continue;
                }
                if (gap || words.Count == 0) words.Add(new());
                words[^1].Add((m.Value, span));
                gap = false;
            }
        }

        var plain = new EpubInlineSpan("");
        var space = Format(" ", plain).WidthIncludingTrailingWhitespace;
        _prefix = string.IsNullOrEmpty(prefix) ? null : Format(prefix, plain);
        var indent = _prefix?.WidthIncludingTrailingWhitespace ?? 0;

        // Greedy line breaking; each line keeps its words with their measured pieces. A line ended
        // by a line break is not stretched, like the last line.
        var text = new StringBuilder();
        var brokenLines = new HashSet<int>();
        var lines = new List<List<(List<(FormattedText Ft, Typeface Face, string Chars, int Start)> Parts, double Width)>>();
        var line = new List<(List<(FormattedText, Typeface, string, int)>, double)>();
        double used = 0;
        for (int wi = 0; wi < words.Count; wi++)
        {
            var word = words[wi];
            bool breakBefore = breaks.Contains(wi);
            if (text.Length > 0) text.Append(breakBefore ? '\n' : ' ');
            var parts = new List<(FormattedText, Typeface, string, int)>();
            double wordWidth = 0;
            foreach (var (chars, style) in word)
            {
                var ft = Format(chars, style);
                parts.Add((ft, Face(style), chars, text.Length));
                text.Append(chars);
                wordWidth += ft.WidthIncludingTrailingWhitespace;
            }
            var available = width - (lines.Count == 0 ? indent : 0);
            if (line.Count > 0 && (breakBefore || used + space + wordWidth > available))
            {
                if (breakBefore) brokenLines.Add(lines.Count);
                lines.Add(line);
                line = new();
                used = 0;
            }
            used += (line.Count > 0 ? space : 0) + wordWidth;
            line.Add((parts, wordWidth));
        }
        if (line.Count > 0) lines.Add(line);
        _text = text.ToString();
        _lineCount = Math.Max(1, lines.Count);

        for (int li = 0; li < lines.Count; li++)
        {
            var lineWords = lines[li];
            double x = li == 0 ? indent : 0;
            double natural = lineWords.Sum(w => w.Width);
            bool justify = lineWords.Count > 1 && !brokenLines.Contains(li) && (li < lines.Count - 1 || continuesOnNextPage);
            double gapWidth = justify ? (width - x - natural) / (lineWords.Count - 1) : space;
            foreach (var (parts, wordWidth) in lineWords)
            {
                double px = x;
                foreach (var (ft, face, chars, start) in parts)
                {
                    _pieces.Add(new Piece(ft, face, chars, start, li, px));
                    px += ft.WidthIncludingTrailingWhitespace;
                }
                x += wordWidth + Math.Max(space, gapWidth);
            }
        }
    }

    [GeneratedRegex(@"\s+|\S+")]
    private static partial Regex TokenRegex();

    protected override Size MeasureOverride(Size availableSize) => new(Width, _lineCount * _lineHeight);

    /// <summary>The x of the boundary before character index within a piece.</summary>
    private double XAt(Piece piece, int index) =>
        index <= piece.Start ? piece.X
            : index >= piece.Start + piece.Chars.Length ? piece.X + piece.Text.WidthIncludingTrailingWhitespace
            : piece.X + new FormattedText(piece.Chars[..(index - piece.Start)], CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                piece.Face, _fontSize, null).WidthIncludingTrailingWhitespace;

    public override void Render(DrawingContext context)
    {
        // The transparent fill makes the whole paragraph hit-testable, so a drag can start
        // between words.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (HasSelection)
        {
            int from = Math.Min(_anchor, _caret), to = Math.Max(_anchor, _caret);
            foreach (var group in _pieces.GroupBy(p => p.Line))
            {
                var inRange = group.Where(p => p.Start + p.Chars.Length > from && p.Start < to).ToList();
                if (inRange.Count == 0) continue;
                double left = XAt(inRange[0], from), right = XAt(inRange[^1], to);
                context.FillRectangle(SelectionBrush, new Rect(left, group.Key * _lineHeight, Math.Max(0, right - left), _lineHeight));
            }
        }
        if (_prefix != null)
            context.DrawText(_prefix, new Point(0, (_lineHeight - _prefix.Height) / 2));
        foreach (var piece in _pieces)
            context.DrawText(piece.Text, new Point(piece.X, piece.Line * _lineHeight + (_lineHeight - piece.Text.Height) / 2));
    }

    /// <summary>The character boundary nearest to a point, over the whole paragraph.</summary>
    private int IndexAt(Point p)
    {
        if (_pieces.Count == 0) return 0;
        int line = Math.Clamp((int)(p.Y / _lineHeight), 0, _pieces[^1].Line);
        var onLine = _pieces.Where(x => x.Line == line).ToList();
        if (onLine.Count == 0) return 0;
        if (p.X <= onLine[0].X) return onLine[0].Start;
        var piece = onLine.LastOrDefault(x => x.X <= p.X) ?? onLine[0];
        int best = piece.Start;
        for (int i = piece.Start; i <= piece.Start + piece.Chars.Length; i++)
            if (Math.Abs(XAt(piece, i) - p.X) < Math.Abs(XAt(piece, best) - p.X)) best = i;
        return best;
    }

    public void ClearSelection()
    {
        if (_anchor < 0) return;
        _anchor = _caret = -1;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _anchor = _caret = IndexAt(e.GetPosition(this));
        e.Pointer.Capture(this);
        SelectionStarted?.Invoke();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_anchor < 0 || e.Pointer.Captured != this) return;
        _caret = IndexAt(e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.Pointer.Captured == this) e.Pointer.Capture(null);
    }
}
