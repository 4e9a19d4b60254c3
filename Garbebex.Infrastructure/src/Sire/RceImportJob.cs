using System;
using System.Text.Json.Serialization;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Versión estructurada del import flow para que el Go scraper produzca un
/// mensaje rico en casillas tributarias en lugar de un texto plano.
///
/// Versionado vía <see cref="Version"/>.
/// </summary>
public sealed class RceImportJob
{
    /// <summary>
    /// Defaults to 1 so a job built without setting it matches the current contract.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("job_id")]
    public string JobId { get; init; } = string.Empty;

    [JsonPropertyName("empresa_id")]
    public string EmpresaId { get; init; } = string.Empty;

    /// <summary>
    /// Código del libro electrónico SIRE. "080000" = RCE Operaciones Diarias.
    /// Otros libros (RVIE 140000, etc.) se añaden en el scraper, no acá.
    /// </summary>
    [JsonPropertyName("libro")]
    public string Libro { get; init; } = "080000";

    /// <summary>
    /// Left empty by default; callers must set it, since nothing here validates the period.
    /// </summary>
    [JsonPropertyName("periodo")]
    public string Periodo { get; init; } = string.Empty;
}

/// <summary>
/// Mensaje que el Go scraper devuelve como resultado de un <see cref="RceImportJob"/>.
/// Tiene ambas formas en paralelo:
/// - estructurada: lista de <see cref="ComprobanteEstandarDto"/> tipados, lo
///   que la API parsea sin depender de ningún parser C#.
/// - flat: campo <see cref="Data"/> con el texto pipe-delimited por línea,
///   que el consumer puede usar para diagnóstico si su parsing estructurado
///   falla por una versión nueva del scraper.
/// </summary>
public sealed class RceImportResultMessage
{
    /// <summary>
    /// Any other Status value is a failure whose cause, if given, is in FailReason.
    /// </summary>
    public const string StatusOk = "OK";
    public const string LibroRvie = "140000";

    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("job_id")]
    public string JobId { get; init; } = string.Empty;

    [JsonPropertyName("empresa_id")]
    public string EmpresaId { get; init; } = string.Empty;

    [JsonPropertyName("libro")]
    public string Libro { get; init; } = string.Empty;

    [JsonPropertyName("periodo")]
    public string Periodo { get; init; } = string.Empty;

    [JsonPropertyName("num_ticket")]
    public string NumTicket { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Reported by the scraper; this type only carries the flag and gives it no meaning of its own.
    /// </summary>
    [JsonPropertyName("used_fallback")]
    public bool UsedFallback { get; init; }

    [JsonPropertyName("parse_errors")]
    public int ParseErrors { get; init; }

    [JsonPropertyName("total_lines")]
    public int TotalLines { get; init; }

    /// <summary>Razón si <see cref="Status"/> != "OK": "session_expired", etc.</summary>
    [JsonPropertyName("fail_reason")]
    public string? FailReason { get; init; }

    /// <summary>
    /// Initialised to empty lists so a message missing these arrays still deserialises without null
    /// collections.
    /// </summary>
    [JsonPropertyName("comprobantes")]
    public List<ComprobanteEstandarDto> Comprobantes { get; init; } = new();

    [JsonPropertyName("comprobantes_venta")]
    public List<ComprobanteVentaDto> ComprobantesVenta { get; init; } = new();

    /// <summary>
    /// Nullable: absent when the scraper sends no casillas report.
    /// </summary>
    [JsonPropertyName("casillas")]
    public ReporteCasillasDto? Casillas { get; init; }

    [JsonPropertyName("scraper_version")]
    public string ScraperVersion { get; init; } = string.Empty;
}

/// <summary>Comprobante estándar SUNAT compartido entre publisher y worker.</summary>
public sealed class ComprobanteEstandarDto
{
    [JsonPropertyName("periodo")]
    public string Periodo { get; init; } = string.Empty;

    [JsonPropertyName("fecha_emision")]
    public DateTimeOffset FechaEmision { get; init; }

    [JsonPropertyName("numero_comprobante")]
    public string NumeroComprobante { get; init; } = string.Empty;

    [JsonPropertyName("ruc_emisor")]
    public string RucEmisor { get; init; } = string.Empty;

    [JsonPropertyName("razon_social_emisor")]
    public string? RazonSocialEmisor { get; init; }

    [JsonPropertyName("tipo_comprobante")]
    public string TipoComprobante { get; init; } = string.Empty;

    /// <summary>"PEN" o "USD".</summary>
    [JsonPropertyName("moneda")]
    public string Moneda { get; init; } = string.Empty;

    /// <summary>String decimal con punto.</summary>
    [JsonPropertyName("tipo_cambio")]
    public string? TipoCambio { get; init; }

    /// <summary>
    /// Monetary fields travel as strings and are turned into decimals only by
    /// RceRecordMapper.ParseDecimal, keeping exact values out of JSON number handling.
    /// </summary>
    [JsonPropertyName("base_imponible_gravada")]
    public string? BaseImponibleGravada { get; init; }

    [JsonPropertyName("igv")]
    public string? Igv { get; init; }

    [JsonPropertyName("igv_dgng")]
    public string? IgvDgng { get; init; }

    [JsonPropertyName("igv_dng")]
    public string? IgvDng { get; init; }

    [JsonPropertyName("isc")]
    public string? Isc { get; init; }

    [JsonPropertyName("total")]
    public string? Total { get; init; }

    [JsonPropertyName("raw_line")]
    public string RawLine { get; init; } = string.Empty;
}

/// <summary>
/// Conversión DTO → entidad de dominio. Vive en infrastructure porque el
/// dominio (Garbebex.Domain.Entities.RceRecord) no depende de los DTOs nativos
/// del producer/worker.
/// </summary>
public static class RceRecordMapper
{
    /// <summary>
    /// Each call generates a fresh Id, so mapping the same DTO twice yields two distinct records;
    /// de-duplication is not done here.
    /// </summary>
    public static Garbebex.Domain.Entities.RceRecord ToEntity(
        ComprobanteEstandarDto c,
        Guid empresaId,
        Guid importId,
        DateTimeOffset createdAt)
    {
        return new Garbebex.Domain.Entities.RceRecord
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            ImportId = importId,
            PerTributario = c.Periodo,
            NumeroComprobante = c.NumeroComprobante,
            FechaEmision = DateOnly.FromDateTime(c.FechaEmision.UtcDateTime),
            RucEmisor = c.RucEmisor,
            RazonSocialEmisor = string.IsNullOrWhiteSpace(c.RazonSocialEmisor) ? null : c.RazonSocialEmisor,
            TipoComprobante = c.TipoComprobante,
            Moneda = c.Moneda,
            TipoCambio = ParseDecimal(c.TipoCambio),
            BaseImponibleGravada = ParseDecimal(c.BaseImponibleGravada),
            Igv = ParseDecimal(c.Igv),
            IgvDgng = ParseDecimal(c.IgvDgng),
            IgvDng = ParseDecimal(c.IgvDng),
            Isc = ParseDecimal(c.Isc),
            Total = ParseDecimal(c.Total),
            RawLine = c.RawLine,
            CreatedAt = createdAt,
        };
    }

    /// <summary>
    /// Parsea un string decimal SUNAT con punto. Vacío o whitespace → null;
    /// el caller decide si tratar null como 0.00 según contexto.
    /// </summary>
    public static decimal? ParseDecimal(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // Invariant culture with NumberStyles.Number accepts a dot decimal separator, a sign and
        // comma thousands separators, e.g. "1,234.50" gives 1234.50; a malformed value throws
        // FormatException instead of returning null.
        return decimal.Parse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>Comprobante de venta RVIE (libro 140000); montos como string decimal con punto.</summary>
public sealed class ComprobanteVentaDto
{
    [JsonPropertyName("periodo")]
    public string Periodo { get; init; } = string.Empty;

    [JsonPropertyName("fecha_emision")]
    public DateTimeOffset FechaEmision { get; init; }

    [JsonPropertyName("numero_comprobante")]
    public string NumeroComprobante { get; init; } = string.Empty;

    [JsonPropertyName("tipo_comprobante")]
    public string TipoComprobante { get; init; } = string.Empty;

    [JsonPropertyName("ruc_cliente")]
    public string? RucCliente { get; init; }

    [JsonPropertyName("razon_social_cliente")]
    public string? RazonSocialCliente { get; init; }

    [JsonPropertyName("moneda")]
    public string Moneda { get; init; } = string.Empty;

    [JsonPropertyName("tipo_cambio")]
    public string? TipoCambio { get; init; }

    [JsonPropertyName("base_imponible_gravada")]
    public string? BaseImponibleGravada { get; init; }

    [JsonPropertyName("base_imponible_exonerada")]
    public string? BaseImponibleExonerada { get; init; }

    [JsonPropertyName("base_imponible_inafecta")]
    public string? BaseImponibleInafecta { get; init; }

    [JsonPropertyName("igv")]
    public string? Igv { get; init; }

    [JsonPropertyName("total")]
    public string? Total { get; init; }

    [JsonPropertyName("raw_line")]
    public string RawLine { get; init; } = string.Empty;
}

/// <summary>Reporte de casillas F621 que SUNAT preliquida para el período.</summary>
public sealed class ReporteCasillasDto
{
    /// <summary>Número de la DDJJ ya presentada; null si aún no se declaró.</summary>
    [JsonPropertyName("num_ddjj")]
    public string? NumDdjj { get; init; }

    [JsonPropertyName("casillas")]
    public List<CasillaReporteDto> Casillas { get; init; } = new();
}

/// <summary>Una casilla del reporte; montos como string decimal con punto.</summary>
public sealed class CasillaReporteDto
{
    [JsonPropertyName("seccion")]
    public string Seccion { get; init; } = string.Empty;

    [JsonPropertyName("casilla")]
    public string Casilla { get; init; } = string.Empty;

    [JsonPropertyName("etiqueta")]
    public string Etiqueta { get; init; } = string.Empty;

    [JsonPropertyName("registro")]
    public string? Registro { get; init; }

    [JsonPropertyName("propuesta")]
    public string? Propuesta { get; init; }

    [JsonPropertyName("declarado")]
    public string? Declarado { get; init; }

    [JsonPropertyName("diferencia")]
    public string? Diferencia { get; init; }
}

/// <summary>Conversión DTO de venta → <see cref="Garbebex.Domain.Entities.RvieRecord"/>.</summary>
public static class RvieRecordMapper
{
    public static Garbebex.Domain.Entities.RvieRecord ToEntity(
        ComprobanteVentaDto c,
        Guid empresaId,
        Guid importId,
        DateTimeOffset createdAt)
    {
        return new Garbebex.Domain.Entities.RvieRecord
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            ImportId = importId,
            PerTributario = c.Periodo,
            NumeroComprobante = c.NumeroComprobante,
            FechaEmision = DateOnly.FromDateTime(c.FechaEmision.UtcDateTime),
            TipoComprobante = c.TipoComprobante,
            RucCliente = string.IsNullOrWhiteSpace(c.RucCliente) ? null : c.RucCliente,
            RazonSocialCliente = string.IsNullOrWhiteSpace(c.RazonSocialCliente) ? null : c.RazonSocialCliente,
            Moneda = c.Moneda,
            TipoCambio = RceRecordMapper.ParseDecimal(c.TipoCambio),
            BaseImponibleGravada = RceRecordMapper.ParseDecimal(c.BaseImponibleGravada),
            BaseImponibleExonerada = RceRecordMapper.ParseDecimal(c.BaseImponibleExonerada),
            BaseImponibleInafecta = RceRecordMapper.ParseDecimal(c.BaseImponibleInafecta),
            Igv = RceRecordMapper.ParseDecimal(c.Igv),
            Total = RceRecordMapper.ParseDecimal(c.Total),
            RawLine = c.RawLine,
            CreatedAt = createdAt,
        };
    }
}

/// <summary>
/// Conversión del reporte de casillas → filas <see cref="Garbebex.Domain.Entities.PreliquidacionCasilla"/>
/// del período (<paramref name="periodo"/> en yyyyMM → día 1 del mes). Monto ausente → 0.
/// </summary>
public static class PreliquidacionCasillaMapper
{
    public static List<Garbebex.Domain.Entities.PreliquidacionCasilla> ToEntities(
        ReporteCasillasDto reporte,
        Guid empresaId,
        string periodo,
        DateTimeOffset capturadaAt)
    {
        var mes = DateOnly.ParseExact(periodo + "01", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        return reporte.Casillas.Select(c => new Garbebex.Domain.Entities.PreliquidacionCasilla
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Periodo = mes,
            Seccion = c.Seccion,
            Casilla = c.Casilla,
            Etiqueta = c.Etiqueta,
            Registro = RceRecordMapper.ParseDecimal(c.Registro) ?? 0m,
            Propuesta = RceRecordMapper.ParseDecimal(c.Propuesta) ?? 0m,
            Declarado = RceRecordMapper.ParseDecimal(c.Declarado) ?? 0m,
            Diferencia = RceRecordMapper.ParseDecimal(c.Diferencia) ?? 0m,
            NumDdjj = reporte.NumDdjj,
            CapturadaAt = capturadaAt,
        }).ToList();
    }
}
