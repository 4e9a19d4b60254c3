namespace Garbebex.Domain.Services;

/// <summary>
/// Gestiona el ciclo de vida del servicio scraper Windows como subprocess C#.
/// </summary>
public interface IScraperProcessManager
{
    /// <summary>
    /// Probe health del scraper.
    /// </summary>
    Task<ScraperHealth> GetHealthAsync(CancellationToken ct);

    /// <summary>
    /// Kill scraper existente + spawn nuevo + wait health ready. Si el spawn falla o el health
    /// no responde a tiempo, retorna <c>false</c>.
    /// </summary>
    Task<bool> RestartAsync(CancellationToken ct);
}
