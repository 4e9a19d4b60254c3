namespace Garbebex.Domain.Entities;

/// <summary>
/// Asignación de un <see cref="User"/> a una empresa con un rol específico.
/// PK compuesta (UserId, EmpresaId) — un user puede tener roles distintos
/// por empresa y vigencia acotada (ValidFrom/ValidUntil) para accesos temporales.
/// </summary>
public sealed class UserEmpresaAccess
{
    public Guid UserId { get; init; }

    public Guid EmpresaId { get; init; }

    /// <summary>
    /// May differ from User.Role for the same user.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>
    /// Init-only; a different start date means a new grant row.
    /// </summary>
    public DateTimeOffset ValidFrom { get; init; }

    /// <summary>null = sin fecha de caducidad.</summary>
    public DateTimeOffset? ValidUntil { get; set; }

    public DateTimeOffset CreatedAt { get; init; }
}
