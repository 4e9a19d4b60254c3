namespace Garbebex.Domain.Entities;

/// <summary>
/// Desafío de aprobación multi-device. Cuando un cliente pide loguearse y no tiene ninguna
/// sesión activa en este dispositivo, se dispara un challenge que el server intenta aprobar
/// desde una sesión activa en otro dispositivo del mismo user.
///
/// Si nadie aprueba antes de `ExpiresAt`, el login del cliente eventualmente
/// expirará por su propio timeout y deberá repintar el QR (login clásico).
///
/// Cierra M1.4.4 del backlog Vía 5.
/// </summary>
public sealed class AuthChallenge
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public string Operation { get; init; } = string.Empty;
    public string DetailJson { get; init; } = "{}";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Only the outcome fields are mutable. Identity, operation, detail and expiry are fixed when
    /// the challenge is created. A challenge with neither ApprovedAt nor RejectedAt set is still
    /// pending.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; set; }
    public DateTimeOffset? RejectedAt { get; set; }
    /// <summary>
    /// Records which device's session answered the challenge, together with its signature.
    /// </summary>
    public Guid? SignedByDevice { get; set; }
    public string? Signature { get; set; }
}
