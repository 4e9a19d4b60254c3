/*
 * Request and response records for creating an empresa and updating its regimen or its rubro and
 * region, with the response adding Id and CreatedAt.
 */
namespace Garbebex.Auth.Models.Vault;

public sealed record EmpresaCreateRequest(string Ruc, string RazonSocial, string? RegimenTributario = null);

public sealed record EmpresaCreateResponse(Guid Id, string Ruc, string RazonSocial, string? RegimenTributario, string? Rubro, string? RegionTributaria, DateTimeOffset CreatedAt);

public sealed record EmpresaRegimenRequest(string RegimenTributario);

public sealed record EmpresaClasificacionRequest(string Rubro, string Region);
