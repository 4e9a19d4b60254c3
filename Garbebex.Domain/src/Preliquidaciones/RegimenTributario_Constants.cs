namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Valores canónicos del enum SQL <c>regimen_tributario</c> (4 valores según SUNAT).
/// PerfilTributario en SQL es TEXT — esta clase centraliza valores permitidos.
/// </summary>
public static class RegimenTributario
{
    /// <summary>
    /// Must match the SQL enum regimen_tributario exactly. Callers compare these as plain strings,
    /// so case matters.
    /// </summary>
    public const string Nrus = "NRUS";
    public const string Rer = "RER";
    public const string Rmt = "RMT";
    public const string General = "GENERAL";
}

/// <summary>
/// Valores canónicos de "tipo de cálculo" en Renta — diferentes del régimen tributario (que es 4-way
/// SUNAT).
/// </summary>
public static class RegimenRenta
{
    /// <summary>
    /// Describes how Renta is computed. This is not the regime itself, so do not store these values
    /// where a RegimenTributario is expected.
    /// </summary>
    public const string Coeficiente = "COEFICIENTE";
    public const string PorcentajeFijo = "PORCENTAJE_FIJO";
    public const string NrusCuotaFija = "NRUS_CUOTA_FIJA";
    public const string RerDefinitivo = "RER_DEFINITIVO";
    public const string RmtPagoCuenta = "RMT_PAGO_CUENTA";
}
