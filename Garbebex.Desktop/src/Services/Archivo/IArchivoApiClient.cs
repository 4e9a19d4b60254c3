using Garbebex.Desktop.Models.Archivo;

namespace Garbebex.Desktop.Services.Archivo;

/// <summary>
/// Cliente del archivo de XMLs de una empresa.
/// </summary>
public interface IArchivoApiClient
{
    /// <summary>
    /// Returns one page of the company's archived XMLs matching the filter; page and pageSize
    /// select the slice.
    /// </summary>
    Task<GarbebexApiResult<ArchivoListResponse>> QueryAsync(
        Guid empresaId,
        ArchivoFilter filter,
        int page,
        int pageSize,
        CancellationToken ct);

    /// <summary>
    /// Requests a server-side sync for the inclusive period range; progress is tracked through the
    /// job calls below.
    /// </summary>
    Task<GarbebexApiResult<ArchivoSyncResponse>> SyncAsync(
        Guid empresaId,
        DateOnly periodoInicio,
        DateOnly periodoFin,
        CancellationToken ct);

    /// <summary>
    /// Reads the progress of one job by id, scoped to the company.
    /// </summary>
    Task<GarbebexApiResult<CceJobProgress>> GetJobAsync(
        Guid empresaId,
        Guid jobId,
        CancellationToken ct);

    /// <summary>
    /// Lists the company's jobs that are currently running.
    /// </summary>
    Task<GarbebexApiResult<List<CceJobProgress>>> GetActiveJobsAsync(
        Guid empresaId,
        CancellationToken ct);

    /// <summary>Descarga ZIP a disco. Devuelve bytes escritos o error tipado.</summary>
    Task<GarbebexApiResult<long>> ExportZipAsync(
        Guid empresaId,
        ArchivoFilter filter,
        string targetPath,
        CancellationToken ct);

    /// <summary>Descarga XML crudo a disco.</summary>
    Task<GarbebexApiResult<long>> DownloadXmlAsync(
        Guid empresaId,
        Guid xmlDocumentId,
        string targetPath,
        CancellationToken ct);

    /// <summary>Sube un XML manual (multipart) y devuelve el resumen de ingesta.</summary>
    Task<GarbebexApiResult<ArchivoUploadResponse>> UploadXmlAsync(
        Guid empresaId,
        string sourcePath,
        CancellationToken ct);

    /// <summary>Búsqueda de texto sobre XMLs.</summary>
    Task<GarbebexApiResult<ArchivoListResponse>> SearchAsync(
        Guid empresaId,
        string q,
        ArchivoFilter filter,
        bool withSnippet,
        int page,
        int pageSize,
        CancellationToken ct);
}
