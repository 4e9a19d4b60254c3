namespace Garbebex.Auth.Vault;

/// <summary>
/// Estado del vault del estudio para el caller autenticado,
/// con la fecha de sellado, la información TPM y la vía de desbloqueo.
/// </summary>
public sealed record VaultStatusResponse(
    string Status,
    DateTimeOffset? SealedAt,
    VaultTpmInfo Tpm,
    string? UnlockVia = null);
