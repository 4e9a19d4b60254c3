using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

public interface ISolCredentialRepository
{
    /// <summary>
    /// Returns null when the company has no active credential.
    /// </summary>
    Task<SolCredential?> GetActiveByEmpresaIdAsync(Guid empresaId, CancellationToken cancellationToken);

    /// <summary>
    /// Variante para el flujo de vault_unlock / enrollment.
    /// </summary>
    Task<SolCredential?> GetActiveByEmpresaIdForVaultUseAsync(Guid empresaId, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts or replaces the credential of the company and returns the stored row.
    /// </summary>
    Task<SolCredential> UpsertAsync(SolCredential credential, CancellationToken cancellationToken);

    /// <summary>
    /// Soft delete, so the row stays but GetActiveByEmpresaIdAsync no longer returns it.
    /// </summary>
    Task SoftDeleteAsync(Guid empresaId, CancellationToken cancellationToken);

    /// <summary>
    /// Guarda credenciales OAuth2 obtenidas de la API REST
    /// en columnas separadas (clientId en claro + secret cifrado).
    /// </summary>
    Task UpdateApiCredentialsAsync(
        Guid empresaId,
        Guid clientId,
        byte[] clientSecretCifrado,
        byte[] clientSecretIv,
        byte[] clientSecretAuthTag,
        DateTimeOffset clienteApiGeneradoEn,
        CancellationToken cancellationToken);
}
