/*
 * Classifies EPUB content blocks: three heading levels, paragraphs, quotes, list items, images and
 * dividers.
 */
using SolnoLix.Models;
using Microsoft.Data.Sqlite;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;

namespace SolnoLix.Services.Epub;

public enum EpubBlockKind
{
    Heading1,
    Heading2,
    Heading3,
    Paragraph,
    Quote,
    ListItem,
    Image,
    Divider
}
