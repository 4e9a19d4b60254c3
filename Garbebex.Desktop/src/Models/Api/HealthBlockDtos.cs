using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

/// <summary>
/// Bloque <c>vault</c> de /health: "uninitialized", "locked", "ok" o "unknown".
/// </summary>
public sealed record VaultHealthDto
{
    [JsonPropertyName("status")] public string? Status { get; init; }
}

/// <summary>
/// Bloque <c>registry</c> de /health: "ok", "never_registered", "degraded" o "disabled".
/// </summary>
public sealed record RegistryHealthDto
{
    [JsonPropertyName("status")] public string? Status { get; init; }
}
