/*
 * Request payload that pairs one period with the books to import. It has no JSON name attributes.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SireImportRequestDto(string Periodo, string[] Libros);
