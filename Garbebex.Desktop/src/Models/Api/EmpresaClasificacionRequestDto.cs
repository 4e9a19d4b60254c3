/*
 * Immutable request payload carrying a Rubro and a Region pair.
 */
namespace Garbebex.Desktop.Models.Api;

public sealed record EmpresaClasificacionRequestDto(string Rubro, string Region);
