namespace Garbebex.Domain.ArchivoDigital;

/// <summary>
/// Error de validación de <see cref="ArchivoQuery"/>.
/// </summary>
public sealed record ArchivoQueryValidationError(
    string Field,    // rucEmisor, fechaDesde, fechaHasta, tipo, montoMin, montoMax, moneda, signatureStatus, q
    string Code,     // ruc_invalido, rango_invertido, rango_excede_anio, tipo_invalido, monto_negativo, moneda_invalida, estado_invalido, feature_pending_story_0071
    string Message
);
