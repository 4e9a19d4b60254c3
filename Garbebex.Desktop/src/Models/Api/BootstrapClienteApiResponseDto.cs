/*
 * Immutable record holding a bootstrap response; GeneradoEn is read from the JSON field named
 * provisionedAt.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record BootstrapClienteApiResponseDto
{
    public Guid EmpresaId { get; init; }

    public string ClientId { get; init; }

    public bool IsNewApp { get; init; }

    public string? AppName { get; init; }

    [JsonPropertyName("provisionedAt")] public DateTimeOffset? GeneradoEn { get; init; }
}
