using System.Net.Http;
using Garbebex.Desktop.Models;
using Garbebex.Desktop.ViewModels;

namespace Garbebex.Desktop.Services;

/// <summary>
/// The background health loop: interval-driven polling through
/// <see cref="IServerHealthClient.PollAsync"/>, with exponential backoff and
/// the down state when Server is unreachable.
///
/// <para><b>Threading.</b> <see cref="RunAsync"/> runs off the UI thread; every
/// view-model mutation after a poll goes through <see cref="_postToUi"/> —
/// production wires it to <see cref="Avalonia.Threading.Dispatcher.UIThread"/>;
/// the internal constructor parameter exists so a test can inject a
/// synchronous stand-in. The poll itself and the delay never touch
/// <c>postToUi</c>.</para>
///
/// <para><b>Backoff on failure.</b> On
/// <see cref="HttpRequestException"/>/<see cref="TaskCanceledException"/>/
/// <see cref="InvalidOperationException"/> (all meaning "this poll could not
/// get a healthy <see cref="HealthSnapshot"/>"), the interval doubles (capped
/// at <see cref="MaxBackoff"/>) and <see cref="MainWindowViewModel.ApplyDown"/>
/// is called with the current UTC time. Any successful poll resets the
/// interval to <see cref="_baseInterval"/>.</para>
/// </summary>
public sealed class HealthPoller : IDisposable
{
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(8);

    private readonly IServerHealthClient _client;
    private readonly MainWindowViewModel _viewModel;
    private readonly TimeSpan _baseInterval;
    private readonly Func<Action, Task> _postToUi;
    private readonly IDiagnosticsCollector? _diagnostics;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public HealthPoller(
        IServerHealthClient client,
        MainWindowViewModel viewModel,
        TimeSpan baseInterval,
        IDiagnosticsCollector? diagnostics = null)
        : this(client, viewModel, baseInterval, DefaultUiPost, diagnostics)
    {
    }

    /// <param name="postToUi">
    /// Production callers use the simpler public constructor (which wires
    /// <see cref="Avalonia.Threading.Dispatcher.UIThread"/>); this is the
    /// test seam (a synchronous stand-in avoids needing a running Avalonia
    /// application just to assert this service's own logic).
    /// </param>
    /// <param name="diagnostics">Optional — when present, a down poll also
    /// collects diagnostics once per backoff tick, hopping to the UI thread via
    /// the same <see cref="_postToUi"/> seam as every other mutation here;
    /// null when there is no Server to observe.</param>
    internal HealthPoller(
        IServerHealthClient client,
        MainWindowViewModel viewModel,
        TimeSpan baseInterval,
        Func<Action, Task> postToUi,
        IDiagnosticsCollector? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(postToUi);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(baseInterval, TimeSpan.Zero);

        _client = client;
        _viewModel = viewModel;
        _baseInterval = baseInterval;
        _postToUi = postToUi;
        _diagnostics = diagnostics;
    }

    private static Task DefaultUiPost(Action action) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action).GetTask();

    /// <summary>Starts the background loop once; idempotent.</summary>
    public void Start()
    {
        if (_loop is not null)
        {
            return;
        }

        // Task.Run keeps the first synchronous part of RunAsync off the caller's thread.
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Stops the loop. Cancels the background <see cref="Task.Delay(TimeSpan, CancellationToken)"/>
    /// so shutdown never waits out a full poll interval.</summary>
    public void Stop()
    {
        _cts.Cancel();
    }

    public void Dispose()
    {
        Stop();
        try
        {
            // Waits at most two seconds; a faulted or cancelled loop surfaces as
            // AggregateException, which is ignored here.
            _loop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // A poll mid-flight can finish after the timeout; shutdown never
            // blocks the window on a network hop.
        }

        // Disposed only after the wait, because the loop may still be reading the token until it
        // exits.
        _cts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var currentInterval = _baseInterval;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var snapshot = await _client.PollAsync(ct).ConfigureAwait(false);
                // The view model is mutated only on the UI thread through _postToUi; the interval
                // is reset only after that post succeeds.
                await _postToUi(() => _viewModel.ApplyHealthy(snapshot)).ConfigureAwait(false);
                currentInterval = _baseInterval;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Down is posted before diagnostics are collected so the state flips right away,
                // even if collecting is slow.
                await _postToUi(() => _viewModel.ApplyDown(DateTimeOffset.UtcNow)).ConfigureAwait(false);

                // Diagnostics: fresh on every down tick, so the operator sees
                // the down state populate on its own.
                if (_diagnostics is not null)
                {
                    try
                    {
                        // Cancelling here aborts an in-progress sc.exe wait during shutdown
                        // instead of blocking Dispose.
                        var report = await _diagnostics.CollectAsync(ct).ConfigureAwait(false);
                        var diagText = report.ToText(_diagnostics.InstalledVersion);
                        await _postToUi(() => _viewModel.ApplyDiagnostics(diagText)).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                        // Diagnostics is best-effort; a failure here must never
                        // break the backoff loop's own job (retrying the health
                        // poll), so it is swallowed.
                    }
                }

                // Doubles per consecutive failure up to MaxBackoff: with a 1 s base the waits go
                // 2, 4, 8, 8 s; a success on line 404 drops it back to the base.
                currentInterval = TimeSpan.FromMilliseconds(
                    Math.Min(MaxBackoff.TotalMilliseconds, currentInterval.TotalMilliseconds * 2));
            }

            try
            {
                await Task.Delay(currentInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }
}
