/*
 * Declares the pairing of a language code with its display name.
 */
namespace SolnoLix.Services;

public sealed record LanguageOption(string Code, string Name);
