using System.Net;

namespace Garbebex.Domain.Entities;

/// <summary>
/// Challenge de unlock remoto (aprobación desde el celular). El host crea el
/// challenge; el móvil lo firma con su X25519; el host deriva shared_key y desbloquea.
/// TTL de 60s — no son reusables ni cruzables entre intentos.
/// </summary>
public sealed class VaultUnlockChallenge
{
    /// <summary>
    /// Status is stored as these strings, so renaming a value changes what is persisted and
    /// matched.
    /// </summary>
    public const string StatusPending = "PENDING";
    public const string StatusVerified = "VERIFIED";
    public const string StatusExpired = "EXPIRED";
    public const string StatusRejected = "REJECTED";

    public Guid Id { get; init; }

    /// <summary>Device desde el cual se pidió el challenge.</summary>
    public Guid DeviceId { get; init; }

    /// <summary>Nonce único del challenge — host + device deben coincidir para derivar key.</summary>
    public byte[] ChallengeNonce { get; init; } = [];

    /// <summary>
    /// With the 60 s TTL, ExpiresAt is CreatedAt plus 60 seconds, e.g. created 10:00:00 expires
    /// 10:01:00.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Hard ceiling — pasado este instante no acepta más respuestas.</summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Null until the challenge reaches VERIFIED.
    /// </summary>
    public DateTimeOffset? VerifiedAt { get; set; }

    /// <summary>PENDING / VERIFIED / EXPIRED / REJECTED.</summary>
    public string Status { get; set; } = StatusPending;

    /// <summary>Para audit: IP del requester y user-agent (puede ser fake desde móvil).</summary>
    public IPAddress? IpAddress { get; init; }

    /// <summary>
    /// Self-reported and init-only, like IpAddress, so it records the request as received.
    /// </summary>
    public string? UserAgent { get; init; }
}
