namespace Garbebex.Domain.Entities;

/// <summary>
/// Sesión iniciada por login (JWT activo). <c>SessionTokenHash</c> = SHA-256 del JWT
/// original — usado para revocar sesiones sin guardar el secreto. Múltiples sesiones
/// por usuario (sesión por dispositivo, login desde varias máquinas).
/// </summary>
public sealed class Session
{
    public Guid Id { get; init; }

    public Guid UserId { get; init; }

    public string? DeviceName { get; set; }

    public string? DeviceKind { get; set; }

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Settable, so a session can be extended; RevokedAt ends it early.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Null while active; set to revoke a session without deleting its row.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; set; }

    public DateTimeOffset? LastSeenAt { get; set; }

    /// <summary>SHA-256 hex del JWT — el JWT en sí no se persiste (menos superficie).</summary>
    public string SessionTokenHash { get; set; } = string.Empty;
}
