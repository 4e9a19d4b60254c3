namespace Garbebex.Domain.Services;

public interface ISolVault
{
    /// <summary>
    /// Seals the vault with the owner secret and the recovery phrase; the phrase is what later
    /// unlocks it and authorises a reseal.
    /// </summary>
    Task InitializeAsync(string ownerSecret, string recoveryPassphrase, CancellationToken cancellationToken);
    Task UnlockWithPassphraseAsync(string recoveryPassphrase, CancellationToken cancellationToken);
    Task LockAsync(CancellationToken cancellationToken);
    bool IsUnlocked { get; }
    Task StoreCredentialAsync(Guid empresaId, string ruc, string usuarioSol, string claveSol, Guid actorUserId, CancellationToken cancellationToken);

    /// <summary>
    /// Cambia el secreto del dueño (SOL_MASTER_SECRET) sin perder las claves SOL ya guardadas,
    /// usando la frase de recuperación como segundo factor.
    /// </summary>
    Task ResealAsync(string ownerSecret, string recoveryPassphrase, CancellationToken cancellationToken);
    /// <summary>
    /// The stored credential reaches only the callback, so callers never hold it; operationName
    /// labels the use.
    /// </summary>
    Task<T> UseAsync<T>(Guid empresaId, string operationName, Func<string, CancellationToken, Task<T>> action, CancellationToken cancellationToken);
    /// <summary>
    /// isNewApp tells whether clientId belongs to a newly registered app.
    /// </summary>
    Task StoreApiCredentialsAsync(Guid empresaId, Guid clientId, string clientSecret, bool isNewApp, Guid actorUserId, CancellationToken cancellationToken);
    Task<ApiCredentials?> GetApiCredentialsAsync(Guid empresaId, CancellationToken cancellationToken);
}
