namespace Garbebex.Domain.Services;

/// <summary>
/// Manifest público de reglas que expone el catálogo, con la release,
/// su firma y el JSON original.
/// </summary>
public sealed record RulesReleaseManifest(
    int SchemaVersion,
    RulesReleaseInfo Rules,
    string Signature,
    string RawJson);
