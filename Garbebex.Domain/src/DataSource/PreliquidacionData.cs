namespace Garbebex.Domain.DataSource;

/// <summary>
/// Resultado del Paso 0: compras/ventas normalizados + metadatos del
/// path tomado.
/// </summary>
public sealed record PreliquidacionData(
    IReadOnlyList<ComprobanteEstandar> Compras,
    IReadOnlyList<ComprobanteEstandar> Ventas,
    string Fuente,
    bool DesdeFallback)
{
    /// <summary>
    /// Null and any unlisted value map to "SIRE", so the label alone does not prove the data came
    /// from SIRE.
    /// </summary>
    public static string FuenteToString(DataSource.Fuente? fuente) => fuente switch
    {
        DataSource.Fuente.SunatSire => "SIRE",
        DataSource.Fuente.SunatCce => "CCE",
        DataSource.Fuente.XmlCache => "XML_CACHE",
        _ => "SIRE",
    };
}
