namespace Garbebex.Domain.Services;

/// <summary>
/// Establece la sesión CCE reutilizable vía <see cref="ICceLoginRunner"/> (subprocess).
/// </summary>
public interface ICceSessionService
{
    /// <summary>
    /// Looks up the company's own credentials and delegates the login to ICceLoginRunner.
    /// </summary>
    Task<CceLoginResult> EstablishSessionAsync(Guid empresaId, CancellationToken ct);
}
