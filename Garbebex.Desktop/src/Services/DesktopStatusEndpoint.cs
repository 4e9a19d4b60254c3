/*
 * Serves a read-only JSON snapshot of the main view model's connection fields through
 * HttpListener. Start opens the listener and hands a request loop to the thread pool. The loop
 * answers each request in turn with the same document, whatever the path or method. Dispose closes
 * the listener, which makes the pending wait fail and ends the loop.
 */
using System.Net;
using System.Text.Json;
using Garbebex.Desktop.ViewModels;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Publica solo en esta máquina (http://localhost:5055/) el estado de conexión del dashboard como
/// JSON, para soporte y scripts locales. Si el puerto no se puede abrir, el dashboard sigue sin él.
/// </summary>
public sealed class DesktopStatusEndpoint : IDisposable
{
    private const string Prefix = "http://localhost:5055/";

    private readonly MainWindowViewModel _viewModel;
    private readonly HttpListener _listener = new();

    public DesktopStatusEndpoint(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _listener.Prefixes.Add(Prefix);
    }

    public void Start()
    {
        try
        {
            _listener.Start();
        }
        catch (HttpListenerException)
        {
            // If the listener cannot start, for example because the port is already taken, no loop
            // is started and the endpoint stays silent.
            return;
        }

        // The loop runs on the thread pool, so Start returns immediately.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // These exceptions come from the pending wait once Dispose has closed the
                // listener, and returning ends the loop quietly.
                return;
            }

            // The view model's properties are read on the listener's thread at request time, so
            // each response reflects their values at that moment.
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                status = _viewModel.ConnectionStatus.ToString(),
                message = _viewModel.StatusMessage,
                machineId = _viewModel.MachineId,
                serverVersion = _viewModel.ServerVersion,
                lastPolledAt = _viewModel.LastPolledAt,
            });
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
            // Closing the response sends it and releases the context before the loop waits for the
            // next request.
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
