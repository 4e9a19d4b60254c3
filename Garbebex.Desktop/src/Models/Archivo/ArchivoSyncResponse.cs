/*
 * Maps a sync reply's JSON job identifier and state string onto typed properties.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Archivo;

public sealed record ArchivoSyncResponse(
    [property: JsonPropertyName("jobId")] Guid JobId,
    [property: JsonPropertyName("estado")] string Estado
);
