namespace Garbebex.Domain.ArchivoDigital;

/// <summary>
/// Filtros estructurados para consulta de archivo local XML.
/// Todos los campos opcionales — query vacía = todos los archivos activos del cliente (paginados).
///
/// <see cref="SignatureStatus"/> default = ["VALID"] cuando query no lo especifica.
/// Full-text sobre <c>q</c> aún no llega; el parser reconoce <c>q</c> para forward-compat
/// pero el validator devuelve warning <c>feature_pending_story_0071</c> (query pasa, q ignorado de momento).
/// </summary>
public sealed record ArchivoQuery(
    string? RucEmisor = null,
    DateOnly? FechaDesde = null,
    DateOnly? FechaHasta = null,
    IReadOnlyList<string>? Tipos = null,
    string? Serie = null,
    decimal? MontoMin = null,
    decimal? MontoMax = null,
    string? Moneda = null,
    IReadOnlyList<string>? SignatureStatus = null,
    string? FullText = null
)
{
    /// <summary>
    /// Estados de firma efectivos: <see cref="SignatureStatus"/> si trae valores, si no <see cref="SignatureStatusDefault"/>.
    /// </summary>
    public IReadOnlyList<string> EffectiveSignatureStatus =>
        SignatureStatus is { Count: > 0 } ? SignatureStatus : SignatureStatusDefault;

    /// <summary>
    /// Valores válidos para <see cref="Tipos"/>: 01 (Factura), 03 (Boleta), 07 (NC), 08 (ND).
    /// Replica set <c>archivo_local_v_list_paginado.sql_tipo_valido</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> TiposValidos = new[] { "01", "03", "07", "08" };

    /// <summary>Valores válidos para <see cref="SignatureStatus"/>; replica ENUM SQL <c>firma_status</c>.</summary>
    public static readonly IReadOnlyList<string> SignatureStatusValidos = new[] { "VALID", "INVALID", "UNVERIFIED" };

    /// <summary>Monedas válidas para <see cref="Moneda"/>: PEN, USD.</summary>
    public static readonly IReadOnlyList<string> MonedasValidas = new[] { "PEN", "USD" };

    /// <summary>
    /// Default aplicado cuando el cliente no provee <c>SignatureStatus</c>.
    /// Sólo archivos firmas VALIDAS — protege reportes oficiales de XMLs con firma inválida.
    /// </summary>
    public static readonly IReadOnlyList<string> SignatureStatusDefault = new[] { "VALID" };

    /// <summary>Rango máximo permitido entre FechaDesde y FechaHasta (1 año exacto).</summary>
    public static readonly TimeSpan RangoMaximo = TimeSpan.FromDays(366);
}
