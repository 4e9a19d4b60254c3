namespace Garbebex.Domain.Entities;

/// <summary>
/// Credencial SOL cifrada con el VMK (AES-GCM). Solo una por empresa.
/// La clave en claro nunca se persiste: vive en RAM durante el unlock/uso.
/// </summary>
public sealed class SolCredential
{
    /// <summary>
    /// Id and EmpresaId are init-only, so a credential row is never moved to another empresa after
    /// creation.
    /// </summary>
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    /// <summary>RUC de la empresa (denormalizado para no hacer join en el hot path).</summary>
    public string Ruc { get; init; } = string.Empty;

    /// <summary>Usuario SOL del contribuyente (numérico, 8 dígitos).</summary>
    public string UsuarioSol { get; set; } = string.Empty;

    /// <summary>Clave SOL cifrada con AES-GCM (VMK → KEK polymorphic).</summary>
    public byte[]? ClaveCifrada { get; set; }

    /// <summary>IV del blob de <see cref="ClaveCifrada"/> (12 bytes).</summary>
    public byte[]? Iv { get; set; }

    /// <summary>Tag de autenticación GCM del blob de <see cref="ClaveCifrada"/> (16 bytes).</summary>
    public byte[]? AuthTag { get; set; }

    /// <summary>client_id del Cliente API SUNAT (OAuth2). Cruza con PLE BD.6/BD.7.</summary>
    public Guid? ClientId { get; set; }

    /// <summary>client_secret del Cliente API cifrado con VMK (AES-GCM).</summary>
    public byte[]? ClientSecretCifrado { get; set; }

    /// <summary>IV del blob de <see cref="ClientSecretCifrado"/> (12 bytes).</summary>
    public byte[]? ClientSecretIv { get; set; }

    /// <summary>Tag GCM del blob de <see cref="ClientSecretCifrado"/> (16 bytes).</summary>
    public byte[]? ClientSecretAuthTag { get; set; }

    /// <summary>Fecha de generación del Cliente API en el portal SOL (informativa).</summary>
    public DateTimeOffset? ClienteApiGeneradoEn { get; set; }

    /// <summary>Versión del KEK con el que se cifró. Permite re-cifrar masivo en rotación.</summary>
    public int KekVersion { get; set; } = 1;

    /// <summary>
    /// CreatedAt is init-only; later edits are recorded only through UpdatedAt.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// A non-null DeletedAt marks the credential as removed while the row itself remains.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }
}
