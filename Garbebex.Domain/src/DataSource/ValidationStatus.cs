namespace Garbebex.Domain.DataSource;

/// <summary>
/// Estado de validación de comprobante contra SUNAT.
/// Enum aditivo vs SUNAT estados (Pendiente, Aceptado, Rechazado).
/// </summary>
public enum ValidationStatus
{
    /// <summary>Validado contra fuente oficial (SIRE).</summary>
    ValidadoSunat,

    /// <summary>Pendiente de validación contra fuente oficial (CCE/XML cache).</summary>
    PendienteSunat,
}
