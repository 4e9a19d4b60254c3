/*
 * Single-field request payload carrying a RegimenTributario value.
 */
namespace Garbebex.Desktop.Models.Api;

public sealed record EmpresaRegimenRequestDto(string RegimenTributario);
