namespace Garbebex.Domain.Entities;

/// <summary>
/// Usuario del sistema. Login por email + password (Argon2id) o OAuth 2.0
/// (Microsoft/Google). Aislados por empresa vía <see cref="UserEmpresaAccess"/>.
/// </summary>
public sealed class User
{
    public Guid Id { get; init; }

    /// <summary>
    /// EmailNormalized has a private setter, so only code within User can assign it.
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Normalizado (lowercase + trim) — para unicidad case-insensitive sin función DB.</summary>
    public string EmailNormalized { get; private set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    /// <summary>null si auth es OAuth (Microsoft/Google). Hash Argon2id si es local.</summary>
    public string? PasswordHash { get; set; }

    /// <summary>"microsoft" / "google" / null si es local.</summary>
    public string? OAuthProvider { get; set; }

    /// <summary>Subject ID del provider OAuth (UUID Microsoft / numeric Google).</summary>
    public string? OAuthSubject { get; set; }

    /// <summary>
    /// Global role; per-empresa roles live in UserEmpresaAccess and may differ.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>
    /// New users are active by default.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; set; }
}
