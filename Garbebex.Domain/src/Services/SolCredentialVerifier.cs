namespace Garbebex.Domain.Services;

/// <summary>
/// Resultado de validar credenciales SOL contra SUNAT (no solo existencia de la fila de credenciales).
/// </summary>
public enum ClaveVerificationResult
{
    /// <summary>Clave SOL verificada contra SUNAT.</summary>
    Valida,

    /// <summary>SUNAT respondió con Unauthorized.</summary>
    ClaveInvalida,

    /// <summary>No hay credenciales cached para la empresa — dueño no las ingresó o las borró.</summary>
    SinCredencial,

    /// <summary>SUNAT caído o timeout. Estado desconocido — tratar como UNVERIFIED, NO cancelar pago.</summary>
    SunatNoDisponible
}

/// <summary>
/// Verifica que las credenciales SOL cacheadas en SQLite sirven para autenticar contra SUNAT SIRE.
/// </summary>
public interface ISolCredentialVerifier
{
    /// <summary>
    /// SunatNoDisponible means unknown, not invalid. Callers must not treat it as ClaveInvalida,
    /// for example by cancelling a payment.
    /// </summary>
    Task<ClaveVerificationResult> VerifyClaveAsync(Guid empresaId, CancellationToken ct);
}
