namespace Garbebex.Infrastructure.Rules;

/// <summary>
/// Resultado de un health-check de un release.
/// </summary>
public enum RulesHealthOutcome
{
    /// <summary>Release estable.</summary>
    Confirmed,
    /// <summary>Release falló el health-check — rollback a la versión anterior.</summary>
    RolledBack,
    /// <summary>Health-check cancelado.</summary>
    Canceled,
}
