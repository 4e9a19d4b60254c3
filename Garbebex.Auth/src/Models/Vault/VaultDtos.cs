/*
 * Immutable JSON request and response records for vault init, challenge or passphrase unlock,
 * reseal and a diagnostic call; the owner secret and passphrase fields are serialized through
 * RedactedSecretConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garbebex.Auth.Models.Vault;

/// <summary>
/// The property: target puts the converter on the generated properties that System.Text.Json reads;
/// without it the attribute would apply only to the constructor parameter.
/// </summary>
public sealed record VaultInitRequest(
    [property: JsonConverter(typeof(RedactedSecretConverter))] string OwnerSecret,
    [property: JsonConverter(typeof(RedactedSecretConverter))] string RecoveryPassphrase
);

public sealed record VaultInitResponse(
    string Status,
    int KekVersion,
    DateTimeOffset SealedAt
);

public sealed record VaultUnlockChallengeRequest(
    Guid DeviceId
);

public sealed record VaultUnlockChallengeResponse(
    Guid ChallengeId,
    string NonceB64,
    DateTimeOffset ExpiresAt
);

/// <summary>
/// Carries the same Guid type as VaultUnlockChallengeResponse.ChallengeId.
/// </summary>
public sealed record VaultUnlockVerifyRequest(
    Guid ChallengeId,
    string SignatureB64
);

public sealed record VaultUnlockPassphraseRequest(
    [property: JsonConverter(typeof(RedactedSecretConverter))] string RecoveryPassphrase
);

public sealed record VaultUnlockPassphraseResponse(
    string Status
);

public sealed record VaultResealRequest(
    [property: JsonConverter(typeof(RedactedSecretConverter))] string OwnerSecret,
    [property: JsonConverter(typeof(RedactedSecretConverter))] string RecoveryPassphrase
);

public sealed record VaultResealResponse(
    string Status
);

public sealed record VaultDiagTestUseResponse(
    string Hash
);
