namespace Garbebex.Domain.DataSource;

/// <summary>
/// Fuentes de datos confluentes para dedup (STORY-0023 feeds STORY-0025).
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
