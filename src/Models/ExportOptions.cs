/*
 * Mutable export request. Threads starts at 1, while AppSettings uses 0, and Filters starts as a
 * fresh ComicImageSettings with default values.
 */
namespace SolnoLix.Models;

public sealed class ExportOptions
{
    public string              OutputPath { get; set; } = "";
    public string              Format     { get; set; } = "webp";
    public int                 Quality    { get; set; } = 78;
    public string              ScaleMode  { get; set; } = "original";
    public int                 ScaleValue { get; set; } = 75;
    public int                 Threads    { get; set; } = 1;
    public ComicImageSettings  Filters    { get; set; } = new ComicImageSettings();
}
