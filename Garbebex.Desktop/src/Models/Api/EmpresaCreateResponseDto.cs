/*
 * Immutable record describing a created Empresa; Rubro, RegionTributaria and CreatedAt are
 * nullable, so they stay null when the response omits them.
 */
using System;

namespace Garbebex.Desktop.Models.Api;

public sealed record EmpresaCreateResponseDto
{
    public Guid Id { get; init; }

    public string Ruc { get; init; }

    public string RazonSocial { get; init; }

    public string RegimenTributario { get; init; }

    public string? Rubro { get; init; }

    public string? RegionTributaria { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }
}
