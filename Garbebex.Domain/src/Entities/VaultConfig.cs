namespace Garbebex.Domain.Entities;

/// <summary>
/// Configuración del vault. SINGLETON virtual: una fila por máquina (no multi-empresa).
/// El VMK en sí NUNCA se persiste — está en Credential Manager DPAPI-protegido y se
/// regenera por unlock del usuario vía Argon2id+HKDF.
/// </summary>
public sealed class VaultConfig
{
    /// <summary>Vacío = singleton per-machine. Migración 0007 lo pide como Guid.Empty.</summary>
    public Guid Id { get; init; } = Guid.Empty;

    /// <summary>32 bytes random por máquina. Pepper del KDF.</summary>
    public byte[]? KekSalt { get; set; }

    /// <summary>HKDF info string. Versionado para rotación futura en bloque.</summary>
    public string HkdfInfo { get; set; } = "garbebex-sol-vault-v1";

    /// <summary>
    /// Starts at 1; comparing it with SolCredential.KekVersion finds credentials encrypted under an
    /// older key.
    /// </summary>
    public int KekVersion { get; set; } = 1;

    /// <summary>Blob TPM 2.0 binding. NULL = ningún VMK sellado todavía.</summary>
    public byte[]? TpmSealBlob { get; set; }

    /// <summary>
    /// Nullable like TpmSealBlob, stamping when the seal was made.
    /// </summary>
    public DateTimeOffset? SealedAt { get; set; }

    /// <summary>JSON {"0": sha, "7": sha, "11": sha} — para detección de drift de PCRs.</summary>
    public string? PcrBaselineJson { get; set; }

    /// <summary>Argon2id hash de la recovery passphrase. NULL si todavía no se generó.</summary>
    public string? RecoveryPassphraseHash { get; set; }

    /// <summary>32 bytes random — pepper del KDF específico de recovery.</summary>
    public byte[]? RecoverySalt { get; set; }

    /// <summary>VMK re-cifrado con un KEK derivado de la recovery passphrase. AES-GCM.</summary>
    public byte[]? RecoveryKekBlob { get; set; }
    /// <summary>
    /// IV and GCM tag of RecoveryKekBlob; all three are needed together to decrypt it.
    /// </summary>
    public byte[]? RecoveryKekIv { get; set; }
    public byte[]? RecoveryKekTag { get; set; }

    /// <summary>
    /// CreatedAt is init-only; changes update only UpdatedAt.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
