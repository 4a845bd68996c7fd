/*
 * Immutable record of a chapter name, first index and root flag.
 */
namespace SolnoLix.Models;

public sealed record ChapterInfo(
    string Name,
    int    FirstIndex,
    bool   IsRoot);
