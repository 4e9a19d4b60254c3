namespace Garbebex.Domain;

/// <summary>
/// Roles soportados por el sistema. Mirror del enum SQL <c>user_role</c>.
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Names must match the SQL enum user_role value for value.
    /// </summary>
    OWNER,
    ACCOUNTANT,
    AUXILIARY,
    SUNAT_AUDITOR,
}
