namespace Garbebex.Domain.DataSource;

/// <summary>
/// Fuentes de datos confluentes para dedup.
/// Prioridad: SunatSire (mayor) > SunatCce > XmlCache (menor).
/// </summary>
public enum Fuente
{
    /// <summary>
    /// Declaration order follows dedup priority, from highest to lowest.
    /// </summary>
    SunatSire,
    SunatCce,
    XmlCache,
}
