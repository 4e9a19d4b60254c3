namespace Garbebex.Infrastructure.Sunat;

/// <summary>
/// Cache del RUC consultado a través del scraper Go. Una sola
/// fila por RUC; upsert sobre re-consults.
///
/// `ExpiresAt` permite invalidar entries obsoletos sin barrer la tabla —
/// el servicio setea el TTL al guardar cada consulta.
/// </summary>
public sealed class SunatRucCacheEntity
{
    /// <summary>
    /// Primary lookup key; init-only because the upsert matches on it and never rewrites it.
    /// </summary>
    public required string Ruc { get; init; }

    public required string RazonSocial { get; set; }

    /// <summary>Estado del contribuyente en SUNAT (ACTIVO/BAJA/SUSPENDIDO/NO HABIDO).</summary>
    public required string Estado { get; set; }

    /// <summary>Condición del domicilio fiscal (HABIDO/NO HABIDO).</summary>
    public required string Condicion { get; set; }

    public string? TipoContribuyente { get; set; }

    public string? NombreComercial { get; set; }

    public string? FechaInscripcion { get; set; }

    public string? DomicilioFiscal { get; set; }

    /// <summary>Momento real del scraping en SUNAT.</summary>
    public required DateTimeOffset FetchedAt { get; set; }

    /// <summary>Fecha en que el row deja de ser fresco.</summary>
    public required DateTimeOffset ExpiresAt { get; set; }
}
