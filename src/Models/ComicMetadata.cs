/*
 * Holds optional descriptive fields for one item and builds a short subtitle from them.
 */
namespace SolnoLix.Models;

public sealed class ComicMetadata
{
    public string? Title { get; set; }
    public string? Series { get; set; }
    public string? Number { get; set; }
    public string? Writer { get; set; }
    public string? Penciller { get; set; }
    public string? Publisher { get; set; }
    public int? Year { get; set; }
    public string? Summary { get; set; }

    /// <summary>
    /// Picks the first case that applies: "Series #Number" when both are non-blank, otherwise
    /// Series, otherwise Title, otherwise an empty string; for example Series "X" with Number "3"
    /// gives "X #3".
    /// </summary>
    public string FormatSubtitle()
    {
        if (!string.IsNullOrWhiteSpace(Series) && !string.IsNullOrWhiteSpace(Number))
            return Series + " #" + Number;
        if (!string.IsNullOrWhiteSpace(Series)) return Series!;
        if (!string.IsNullOrWhiteSpace(Title)) return Title!;
        return "";
    }
}
