/*
 * Polls the local server's health endpoint on a background task until the registry reports "ok" or
 * a timeout passes, and turns each snapshot into observable status, machine id and label
 * properties for a wizard step. StartPolling starts PollLoopAsync once, and each update goes
 * through the injected UI-post delegate so properties change on the UI thread. An "ok" status
 * calls Continue automatically, which cancels the shared token source and invokes the completion
 * callback once. On timeout the loop shows a fallback that enables Continue without a connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Wizard;

public sealed partial class Step4RegistroHostViewModel : ObservableObject, IDisposable
{
    private const string RelayBaseHost = "api.relay-host.example";

    /// <summary>
    /// With the defaults of 2000 and 30000 the loop makes roughly 15 attempts before the fallback,
    /// fewer if health calls are slow.
    /// </summary>
    private readonly int _pollIntervalMs;
    private readonly int _timeoutMs;
    private readonly IGarbebexApiClient _api;
    private readonly Action? _onStepCompleted;
    /// <summary>
    /// Shared by Continue, Dispose and the poll loop; cancelling it interrupts both a pending
    /// health request and the inter-poll delay.
    /// </summary>
    private readonly CancellationTokenSource _pollCts = new();
    /// <summary>
    /// Injected so tests can apply UI updates without the Avalonia dispatcher.
    /// </summary>
    private readonly Func<Action, Task> _postToUi;

    private Task? _pollTask;
    private bool _disposed;
    /// <summary>
    /// Makes Continue run its callback at most once, and also ends the poll loop's while condition.
    /// </summary>
    private bool _completed;

    [ObservableProperty] private string _machineId = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    private string _registryStatus = "connecting";

    [ObservableProperty] private string _statusLabel = "Conectando con Garbebex Central...";

    [ObservableProperty] private bool _isPolling = true;

    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    [ObservableProperty] private bool _showFallback;

    [ObservableProperty] private bool _showCopiedToast;

    [ObservableProperty] private string _errorMessage = string.Empty;

    public Step4RegistroHostViewModel(
        IGarbebexApiClient api,
        Action? onStepCompleted = null) : this(
            api,
            onStepCompleted,
            DefaultUiPost,
            2000,
            30000)
    {
    }

    internal Step4RegistroHostViewModel(
        IGarbebexApiClient api,
        Action? onStepCompleted,
        Func<Action, Task> postToUi,
        int pollIntervalMs = 2000,
        int timeoutMs = 30000)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _onStepCompleted = onStepCompleted;
        _postToUi = postToUi ?? throw new ArgumentNullException(nameof(postToUi));
        _pollIntervalMs = pollIntervalMs;
        _timeoutMs = timeoutMs;
        RegistryStatus = "connecting";
        StatusLabel = "Conectando con Garbebex Central...";
    }

    private static Task DefaultUiPost(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    /// <summary>
    /// Takes the first eight characters, e.g. "a1b2c3d4e5" gives "a1b2c3d4"; shorter ids are
    /// returned whole.
    /// </summary>
    public string EstudioCode => MachineId.Length >= 8 ? MachineId[..8] : MachineId;

    public string RelayUrl => string.IsNullOrEmpty(MachineId)
        ? $"https://{RelayBaseHost}/"
        : $"https://{RelayBaseHost}/relay/{MachineId}";

    public bool IsConnected => RegistryStatus == "ok";

    /// <summary>
    /// "stale", "never_registered" and "disabled" count as neither connected nor failed.
    /// </summary>
    public bool IsFailed => RegistryStatus == "error" || RegistryStatus == "degraded";

    /// <summary>
    /// EstudioCode and RelayUrl are computed from MachineId, so their change notifications are
    /// raised here.
    /// </summary>
    partial void OnMachineIdChanged(string value)
    {
        OnPropertyChanged(nameof(EstudioCode));
        OnPropertyChanged(nameof(RelayUrl));
    }

    /// <summary>
    /// CanContinue reads IsConnected, so the command must re-query its enabled state whenever the
    /// status changes.
    /// </summary>
    partial void OnRegistryStatusChanged(string value)
    {
        ContinueCommand.NotifyCanExecuteChanged();
    }

    public void StartPolling()
    {
        if (_pollTask is not null)
        {
            return;
        }

        // The loop runs on the thread pool, which is why every property update inside it goes
        // through _postToUi.
        _pollTask = Task.Run(PollLoopAsync);
    }

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private void Continue()
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        try
        {
            _pollCts.Cancel();
        }
        catch
        {
            // ignore
        }

        _onStepCompleted?.Invoke();
    }

    /// <summary>
    /// ShowFallback lets the user move on after the timeout even if registration never reached
    /// "ok".
    /// </summary>
    private bool CanContinue() => IsConnected || ShowFallback;

    [RelayCommand]
    private async Task ShowCopiedToastAsync()
    {
        ShowCopiedToast = true;
        await Task.Delay(2000).ConfigureAwait(true);
        ShowCopiedToast = false;
    }

    internal async Task PollLoopAsync()
    {
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(_timeoutMs);
        var ct = _pollCts.Token;
        var consecutiveErrors = 0;
        while (!ct.IsCancellationRequested && !_completed)
        {
            try
            {
                var result = await _api.GetHealthAsync(ct).ConfigureAwait(true);
                // Stops before touching the UI if Continue or Dispose cancelled while the request
                // was in flight.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                await _postToUi(() =>
                {
                    ApplyHealthSnapshot(result);
                    if (RegistryStatus == "ok")
                    {
                        IsPolling = false;
                        // Called inside the posted action so the completion callback runs on the
                        // UI thread.
                        Continue();
                    }
                }).ConfigureAwait(true);

                // The awaited post has already applied the snapshot, so RegistryStatus here
                // reflects this response.
                if (RegistryStatus == "ok")
                {
                    break;
                }

                // Reached for any returned result, including non-Ok outcomes, so only thrown
                // exceptions count toward the three-in-a-row message.
                consecutiveErrors = 0;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                consecutiveErrors++;
                if (consecutiveErrors >= 3)
                {
                    await _postToUi(() =>
                    {
                        ErrorMessage = "El servidor local no responde. ¿Está encendido?";
                    }).ConfigureAwait(true);
                }
            }

            // Checked after every attempt, successful or failed, so repeated errors still end in
            // the fallback once the deadline passes.
            if (DateTimeOffset.UtcNow >= deadline)
            {
                await _postToUi(() =>
                {
                    IsPolling = false;
                    ShowFallback = true;
                    StatusLabel = "Registrándose en background...";
                }).ConfigureAwait(true);
                break;
            }

            try
            {
                // The delay observes the token so Continue or Dispose wake the loop immediately.
                await Task.Delay(_pollIntervalMs, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal void ApplyHealthSnapshot(GarbebexApiResult<Models.Api.HealthSnapshotDto> result)
    {
        // A non-Ok outcome or missing body becomes "error", which IsFailed reports.
        if (result.Outcome != GarbebexApiOutcome.Ok || result.Value is null)
        {
            RegistryStatus = "error";
            StatusLabel = "El servidor local no respondió.";
            return;
        }

        // An empty id from the server keeps the previously shown one.
        if (!string.IsNullOrEmpty(result.Value.MachineId))
        {
            MachineId = result.Value.MachineId;
        }

        // Lowercasing lets "OK" match the "ok" cases; a missing registry or status counts as
        // "connecting".
        var status = result.Value.Registry?.Status?.ToLowerInvariant() ?? "connecting";
        RegistryStatus = status;

        var label = status switch
        {
            "ok" => $"Registrado · Código del estudio: {EstudioCode}",
            "never_registered" => "Registrándose por primera vez...",
            "degraded" => "Heartbeat con fallos recientes — reintentando.",
            "stale" => "Sin contacto reciente con Garbebex Central.",
            "disabled" => "Registry deshabilitado por configuración local.",
            "error" => "El servidor local no respondió.",
            _ => "Conectando con Garbebex Central...",
        };
        StatusLabel = label;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cancelling so a second Dispose call returns immediately.
        _disposed = true;
        try
        {
            _pollCts.Cancel();
            _pollCts.Dispose();
        }
        catch
        {
            // ignore
        }
    }
}
