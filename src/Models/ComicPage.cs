/*
 * Immutable record of one page's index, name, path, folder and key.
 */
namespace SolnoLix.Models;

public sealed record ComicPage(
    int    Index,
    string Name,
    string RelativePath,
    string Folder,
    string EntryKey);
