/*
 * Carries one page of Archivo documents read from JSON, with paging counts exactly as the service
 * reports them.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Archivo;

public sealed record ArchivoListResponse(
    [property: JsonPropertyName("items")] List<XmlDocumentDto> Items,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("total_pages")] int TotalPages
);
