namespace Garbebex.Domain.Services;

/// <summary>
/// Metadatos de una release publicada por el catálogo de reglas.
/// </summary>
public sealed record RulesReleaseInfo(
    string Version,
    string ReleasedAt,
    string? Changelog,
    string Url,
    string Sha256,
    int SizeKb);
