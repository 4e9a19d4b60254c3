namespace Garbebex.Desktop.Services.Archivo;

/// <summary>
/// Debounce simple de filtros: cancela el callback pendiente si se llama
/// dentro del delay y lo dispara una sola vez al expirar.
/// </summary>
public sealed class FilterDebouncer : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly Func<Task> _callback;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private readonly object _lock = new();

    public FilterDebouncer(TimeSpan delay, Func<Task> callback)
    {
        _delay = delay;
        _callback = callback;
    }

    /// <summary>
    /// Programa la ejecución. Si ya hay una pendiente, la reemplaza y resetea la cuenta.
    /// </summary>
    public void Trigger()
    {
        // Swapping the source under the lock makes each Trigger cancel the previous wait, so only
        // the last call in a burst reaches the callback.
        lock (_lock)
        {
            if (_disposed) return;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
        }

        // The token is captured now, so this delayed task is cancelled by the next Trigger or by
        // Dispose, not by later ones.
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_delay, token).ConfigureAwait(false);
                // This check covers a cancellation that lands just as the delay completes.
                if (!token.IsCancellationRequested)
                {
                    await _callback().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Silenciado a proposito: Trigger() reemplazo el callback pendiente.
            }
        });
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // The flag is set under the same lock Trigger checks, so no new wait can start after
            // disposal.
            _disposed = true;
            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ya desechado por race con Trigger
            }
            _cts = null;
        }
    }
}
