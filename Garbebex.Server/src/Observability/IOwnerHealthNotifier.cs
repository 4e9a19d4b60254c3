using Garbebex.Infrastructure.Observability;

namespace Garbebex.Server.Observability;

/// <summary>
/// Avisa al Owner de un error registrado (canal de notificación).
/// </summary>
public interface IOwnerHealthNotifier
{
    Task NotifyErrorAsync(ErrorEventInput error, CancellationToken cancellationToken);
}

/// <summary>
/// Sin canal de notificación configurado: el error queda sólo en el store.
/// </summary>
public sealed class NoOpOwnerHealthNotifier : IOwnerHealthNotifier
{
    public Task NotifyErrorAsync(ErrorEventInput error, CancellationToken cancellationToken) => Task.CompletedTask;
}
