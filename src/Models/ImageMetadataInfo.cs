/*
 * Immutable record of image width, height, bits per pixel and format.
 */
namespace SolnoLix.Models;

public sealed record ImageMetadataInfo(
    int    Width,
    int    Height,
    int    BitsPerPixel,
    string Format);
