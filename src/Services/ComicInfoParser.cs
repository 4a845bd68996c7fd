/*
 * Reads ComicInfo-style XML into ComicMetadata and returns null instead of throwing. The byte
 * overload wraps the bytes in a read-only stream and passes it to the stream overload. That
 * overload matches children of the root by local name, ignoring case, and trims their text. Blank
 * values become null.
 */
using System.Xml.Linq;
using SolnoLix.Models;

namespace SolnoLix.Services;

public static class ComicInfoParser
{
    public static ComicMetadata? Parse(byte[] xmlBytes)
    {
        // An empty array returns null without trying to parse.
        if (xmlBytes.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(xmlBytes, writable: false);
            return Parse(ms);
        }
        catch { return null; }
    }

    public static ComicMetadata? Parse(Stream stream)
    {
        try
        {
            var doc = XDocument.Load(stream);
            var root = doc.Root;
            if (root == null) return null;

            // Only the first matching direct child of the root is read, and XML namespaces are
            // ignored.
            string? ReadString(string name) =>
                root.Elements().FirstOrDefault(e =>
                    string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim();

            // A Year that is missing or not a number, such as "abc", gives null.
            int? ReadInt(string name) =>
                int.TryParse(ReadString(name), out int v) ? v : null;

            var meta = new ComicMetadata
            {
                Title     = EmptyToNull(ReadString("Title")),
                Series    = EmptyToNull(ReadString("Series")),
                Number    = EmptyToNull(ReadString("Number")),
                Writer    = EmptyToNull(ReadString("Writer")),
                Penciller = EmptyToNull(ReadString("Penciller")),
                Publisher = EmptyToNull(ReadString("Publisher")),
                Year      = ReadInt("Year"),
                Summary   = EmptyToNull(ReadString("Summary")),
            };

            // Only return if at least one field has data
            return meta.Title != null || meta.Series != null ||
                   meta.Writer != null || meta.Summary != null
                   ? meta : null;
        }
        catch { return null; }
    }

    private static string? EmptyToNull(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;
}
