namespace Garbebex.Infrastructure.Observability;

/// <summary>
/// Almacén de eventos de error y su resumen.
/// </summary>
public interface IErrorEventStore
{
    /// <summary>Registra un evento de error.</summary>
    Task RecordAsync(ErrorEventInput input, CancellationToken cancellationToken);

    /// <summary>Resume los últimos <paramref name="last"/> eventos dentro de <paramref name="window"/>.</summary>
    Task<ErrorSummary> GetSummaryAsync(int last, TimeSpan window, CancellationToken cancellationToken);
}
