namespace SolnoLix.Services.Epub;

/// <summary>
/// Trecho de texto com formatação inline extraída do HTML do capítulo.
/// </summary>
public sealed record EpubInlineSpan(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Code = false,
    bool Underline = false);

/// <summary>
/// Bloco estrutural usado pelo renderizador Avalonia (texto rico, título ou imagem).
/// </summary>
public sealed record EpubContentBlock(
    EpubBlockKind Kind,
    IReadOnlyList<EpubInlineSpan> Inlines,
    string? ImagePath = null,
    string? AltText = null,
    bool ContinuesOnNextPage = false);
