namespace Garbebex.Infrastructure.Persistence;

/// <summary>
/// Health-check de la base de datos.
/// </summary>
public interface IDatabaseHealthService
{
    /// <summary>
    /// This is paired with the Redis check so each backing service reports health on its own.
    /// </summary>
    Task<DatabaseHealthResult> CheckAsync(CancellationToken cancellationToken);
}
