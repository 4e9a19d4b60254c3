namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Publica eventos de progreso de un job CCE.
/// </summary>
public interface ICceJobEventPublisher
{
    /// <summary>Publica el estado actual del job con su detalle en JSON.</summary>
    Task PublishProgressAsync(Guid jobId, string estado, string detailJson, CancellationToken ct);
}
