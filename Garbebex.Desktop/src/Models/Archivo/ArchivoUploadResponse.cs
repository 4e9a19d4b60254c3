using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Archivo;

/// <summary>
/// Resumen de ingesta de <c>POST /archivo/upload</c>; el 202 llega también con rechazos o errores.
/// </summary>
public sealed record ArchivoUploadResponse(
    [property: JsonPropertyName("ingested")] int Ingested,
    [property: JsonPropertyName("duplicates")] int Duplicates,
    [property: JsonPropertyName("rejected")] int Rejected,
    [property: JsonPropertyName("errors")] int Errors
);
