namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Auxiliary record devuelto por el upload endpoint para emitir resumen UX
/// (Archivo Digital D.5). No se persiste — es transient de la respuesta HTTP.
/// </summary>
/// <param name="TotalZips">Total de entries <c>.zip</c> encontradas en el
/// payload (inbox o multipart).</param>
/// <param name="Ingested">Ingestados como nuevos (Status = VALIDO).</param>
/// <param name="Duplicates">Detectados como duplicados (re-CDR de SUNAT).</param>
/// <param name="Rejected">Falló parse o carga (Status = REJECTED).</param>
/// <param name="Errors">Errores transversales no atribuidos a un zip
/// (ej. crypto-config missing, DB unavail).</param>
public sealed record IngestSummary(
    int TotalZips,
    int Ingested,
    int Duplicates,
    int Rejected,
    int Errors);
