/*
 * Mutable record of one open tab's order, file, page and active flag.
 */
namespace SolnoLix.Models;

public sealed class SessionTabEntry
{
    public int    OrderIndex  { get; set; }
    public string FilePath    { get; set; } = "";
    public int    CurrentPage { get; set; }
    public bool   IsActive    { get; set; }
}
