/*
 * Immutable records that carry vault, SUNAT taxpayer-lookup and health-snapshot data between the
 * desktop client and its API through System.Text.Json. Members marked JsonPropertyName keep a
 * fixed wire name, and the rest take their names from the serializer options the caller passes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record VaultInitRequestDto(string OwnerSecret, string RecoveryPassphrase);

public sealed record VaultInitResponseDto
{
    [JsonPropertyName("status")] public string? Status { get; init; }
    /// <summary>
    /// Because this is not nullable, a response without the field reads as 0 rather than null.
    /// </summary>
    [JsonPropertyName("kekVersion")] public int KekVersion { get; init; }
    [JsonPropertyName("sealedAt")] public DateTimeOffset? SealedAt { get; init; }
}

public sealed record VaultUnlockPassphraseRequestDto(
    [property: JsonPropertyName("recoveryPassphrase")] string RecoveryPassphrase);

public sealed record SireRecordPatchDto(string Field, string Value);

public sealed record SunatRucResponseDto
{
    public string? Ruc { get; init; }
    public string? RazonSocial { get; init; }
    public string? Estado { get; init; }
    public string? Condicion { get; init; }
    public string? TipoContribuyente { get; init; }
    public string? NombreComercial { get; init; }
    public string? FechaInscripcion { get; init; }
    public string? DomicilioFiscal { get; init; }
    public DateTimeOffset? FetchedAt { get; init; }
    /// <summary>
    /// A response without this field reads as false.
    /// </summary>
    public bool FromCache { get; init; }
}

public sealed record HealthSnapshotDto
{
    public string? MachineId { get; init; }
    public string? Version { get; init; }
    public LicensingHealthDto? Licensing { get; init; }
    public VaultHealthDto? Vault { get; init; }
    public RegistryHealthDto? Registry { get; init; }
    public AuthHealthDto? Auth { get; init; }
}

public sealed record LicensingHealthDto
{
    [JsonPropertyName("status")] public string? Status { get; init; }
}

public sealed record AuthHealthDto
{
    [JsonPropertyName("twoFactor")] public TwoFactorHealthDto? TwoFactor { get; init; }
}

public sealed record TwoFactorHealthDto
{
    /// <summary>
    /// Nullable, so a missing count stays distinct from zero registered devices.
    /// </summary>
    [JsonPropertyName("devicesRegistered")] public int? DevicesRegistered { get; init; }
}
