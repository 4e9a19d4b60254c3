/*
 * Backs a screen that lists, searches, exports, downloads and uploads a company's stored XML
 * documents and starts a background SUNAT sync. Selecting an empresa restarts a server-sent-event
 * stream and refreshes the list. Filter edits and INGEST_OK events both go through one shared
 * debouncer, which posts RefrescarAsync to the UI thread. SincronizarAsync only enqueues a job and
 * then hands its id to StartJobPolling. That loop polls the job off the UI thread, posts each
 * snapshot back through _postToUi, and reloads the list once the job ends. IsLoading and
 * IsImporting are shared flags that gate the commands' CanExecute.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Models.Archivo;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.Services.Archivo;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garbebex.Desktop.ViewModels.Archivo;

public sealed partial class ArchivoDigitalViewModel : ObservableObject, IDisposable
{
    private readonly IArchivoApiClient _archivoApi;
    private readonly IGarbebexApiClient _api;
    /// <summary>
    /// Optional: when null, toasts are skipped and no live event stream is opened.
    /// </summary>
    private readonly IToastService? _toast;
    private readonly IArchivoSseClient? _sse;
    private readonly FilterDebouncer _filterDebouncer;
    /// <summary>
    /// Runs an action on the UI thread and completes after it has run. The internal constructor
    /// lets a caller supply another implementation.
    /// </summary>
    private readonly Func<Action, Task> _postToUi;
    /// <summary>
    /// Applied before every GetJobAsync, including the first, so the first status update arrives
    /// about 5 s after the enqueue.
    /// </summary>
    private static readonly TimeSpan JobPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds only the SyncAsync enqueue call. When it elapses, the call ends in the
    /// OperationCanceledException branch of SincronizarAsync.
    /// </summary>
    private static readonly TimeSpan SyncEnqueueTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Belongs to the current polling loop. StartJobPolling replaces it and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _jobPollCts;
    /// <summary>
    /// Belongs to the current event stream. RestartSse replaces it on every empresa change.
    /// </summary>
    private CancellationTokenSource? _sseCts;
    private Task? _jobPollTask;

    /// <summary>
    /// With no toast service and no SSE client, errors appear only in StatusMessage and the list
    /// never refreshes on its own.
    /// </summary>
    public ArchivoDigitalViewModel(IArchivoApiClient archivoApi, IGarbebexApiClient api)
        : this(archivoApi, api, toast: null, sse: null) { }

    /// <summary>
    /// Uses the Avalonia dispatcher as the UI poster.
    /// </summary>
    public ArchivoDigitalViewModel(
        IArchivoApiClient archivoApi,
        IGarbebexApiClient api,
        IToastService? toast,
        IArchivoSseClient? sse)
        : this(archivoApi, api, toast, sse, DefaultUiPost) { }

    internal ArchivoDigitalViewModel(
        IArchivoApiClient archivoApi,
        IGarbebexApiClient api,
        IToastService? toast,
        IArchivoSseClient? sse,
        Func<Action, Task> postToUi)
    {
        _archivoApi = archivoApi ?? throw new ArgumentNullException(nameof(archivoApi));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _toast = toast;
        _sse = sse;
        _postToUi = postToUi ?? throw new ArgumentNullException(nameof(postToUi));
        // Filter edits within 250 ms collapse into one RefrescarAsync, so typing in Q or RucEmisor
        // does not send a request per keystroke. The refresh starts on the UI thread.
        _filterDebouncer = new FilterDebouncer(
            TimeSpan.FromMilliseconds(250),
            () => _postToUi(() => _ = RefrescarAsync()));

        // Default: mes actual completo.
        var now = DateTime.Now;
        // DaysInMonth makes the range end on the month's last day, for example day 29 in a
        // leap-year February. None of these four properties has a change hook, so setting them
        // here starts no refresh.
        FechaDesde = new DateOnly(now.Year, now.Month, 1);
        FechaHasta = new DateOnly(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month));
        TipoFactura = true;
        TipoBoleta = true;
    }

    /// <summary>
    /// InvokeAsync queues the action on the Avalonia UI thread. GetTask exposes that operation as a
    /// Task that completes after the action runs.
    /// </summary>
    private static Task DefaultUiPost(Action action)
        => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    public IToastService? Toast => _toast;

    /// <summary>
    /// Stops the polling loop and the event stream by cancelling their tokens, then disposes the
    /// debouncer.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _jobPollCts?.Cancel();
            _jobPollCts?.Dispose();
            _jobPollCts = null;
            _sseCts?.Cancel();
            _sseCts?.Dispose();
            _sseCts = null;
            _filterDebouncer?.Dispose();
        }
        catch
        {
            // Si ya estaba disposed o el pool no admite, no rompemos el shutdown.
        }
    }

    /// <summary>
    /// Replaced as a whole by CargarEmpresasAsync rather than edited in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EmpresaCreateResponseDto> _empresas = [];

    /// <summary>
    /// A change here re-evaluates three commands and runs OnEmpresaSeleccionadaChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefrescarCommand))]
    [NotifyCanExecuteChangedFor(nameof(SincronizarCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportarCommand))]
    private EmpresaCreateResponseDto? _empresaSeleccionada;

    /// <summary>
    /// BuildFilter trims it and turns a blank value into null. Every edit triggers the debouncer.
    /// </summary>
    [ObservableProperty]
    private string _rucEmisor = string.Empty;

    /// <summary>
    /// Used both as a list filter and as the sync period. Edits do not trigger a refresh.
    /// </summary>
    [ObservableProperty]
    private DateOnly _fechaDesde;

    [ObservableProperty]
    private DateOnly _fechaHasta;

    [ObservableProperty]
    private string _serie = string.Empty;

    /// <summary>
    /// Passed to the filter unchanged.
    /// </summary>
    [ObservableProperty]
    private decimal? _montoMin;

    [ObservableProperty]
    private decimal? _montoMax;

    /// <summary>
    /// BuildFilter maps these four type flags into codes. They have no change hook.
    /// </summary>
    [ObservableProperty]
    private bool _tipoFactura;

    [ObservableProperty]
    private bool _tipoBoleta;

    [ObservableProperty]
    private bool _tipoNotaCredito;

    [ObservableProperty]
    private bool _tipoNotaDebito;

    /// <summary>
    /// With both currencies on, which is the default, BuildFilter sends no currency filter.
    /// </summary>
    [ObservableProperty]
    private bool _monedaPen = true;

    [ObservableProperty]
    private bool _monedaUsd = true;

    [ObservableProperty]
    private bool _mostrarRechazados;

    /// <summary>
    /// Any non-blank value switches RefrescarAsync from QueryAsync to SearchAsync.
    /// </summary>
    [ObservableProperty]
    private string _q = string.Empty;

    /// <summary>
    /// Read only on the search path.
    /// </summary>
    [ObservableProperty]
    private bool _withSnippet;

    /// <summary>
    /// Replaced with a new collection on each successful refresh.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<XmlDocumentDto> _items = [];

    [ObservableProperty]
    private XmlDocumentDto? _itemSeleccionado;

    [ObservableProperty]
    private int _total;

    /// <summary>
    /// One-based. A change re-evaluates both paging commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PaginaAnteriorCommand))]
    [NotifyCanExecuteChangedFor(nameof(PaginaSiguienteCommand))]
    private int _page = 1;

    /// <summary>
    /// Sent with every query, search and page move.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 200;

    /// <summary>
    /// Comes from the server. The status line shows at least 1 even when this is 0.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PaginaSiguienteCommand))]
    private int _totalPages;

    /// <summary>
    /// Set for the duration of every request and read by the paging CanExecute checks.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// While true it disables Refrescar, Sincronizar and Exportar. SincronizarAsync sets it, and
    /// OnActiveJobChanged derives it from the job.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefrescarCommand))]
    [NotifyCanExecuteChangedFor(nameof(SincronizarCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportarCommand))]
    private bool _isImporting;

    [ObservableProperty]
    private string _statusMessage = "Cargá una empresa para empezar.";

    /// <summary>
    /// Null when no job is tracked. The poller replaces it with each live snapshot and clears it
    /// when the job ends.
    /// </summary>
    [ObservableProperty]
    private CceJobProgress? _activeJob;

    [ObservableProperty]
    private string _buttonSyncLabel = "Sincronizar SUNAT...";

    /// <summary>
    /// Computed, so OnActiveJobChanged raises its change notification by hand.
    /// </summary>
    public bool HasActiveJob => ActiveJob is { } job && job.IsActive;

    partial void OnEmpresaSeleccionadaChanged(EmpresaCreateResponseDto? value)
    {
        // Runs even for null, which just stops the old stream. The refresh below is started but
        // not awaited.
        RestartSse(value);
        if (value is not null)
        {
            _ = RefrescarAsync();
        }
    }

    /// <summary>
    /// Cada documento nuevo de la empresa (INGEST_OK en el SSE) refresca la lista con el mismo
    /// debounce que los filtros; cambiar de empresa corta el stream anterior.
    /// </summary>
    private void RestartSse(EmpresaCreateResponseDto? empresa)
    {
        // Cancels the previous empresa's stream before a new one can start, so events from two
        // companies never mix.
        _sseCts?.Cancel();
        _sseCts?.Dispose();
        _sseCts = null;
        // With no empresa or no SSE client, no stream is opened.
        if (empresa is null || _sse is null) return;
        _sseCts = new CancellationTokenSource();
        var token = _sseCts.Token;
        // The stream runs on the thread pool. Each event only calls Trigger, so a burst of events
        // collapses into one refresh 250 ms after the last event.
        _ = Task.Run(async () =>
        {
            try
            {
                // Event payloads are ignored. Only their arrival matters.
                await foreach (var _ in _sse.SubscribeXmlEventsAsync(empresa.Id, "INGEST_OK", token).ConfigureAwait(false))
                    _filterDebouncer.Trigger();
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    // Cada vez que cambia un filter, dispara Refrescar después del debounce.
    // El operador no apreta un botón: ve los resultados casi inmediatamente.
    partial void OnRucEmisorChanged(string value) => _filterDebouncer?.Trigger();
    partial void OnSerieChanged(string value) => _filterDebouncer?.Trigger();
    partial void OnMostrarRechazadosChanged(bool value) => _filterDebouncer?.Trigger();
    partial void OnQChanged(string value) => _filterDebouncer?.Trigger();

    partial void OnActiveJobChanged(CceJobProgress? value)
    {
        // IsImporting follows the job's IsActive, so a null or finished job re-enables the empresa
        // commands.
        OnPropertyChanged(nameof(HasActiveJob));
        IsImporting = value?.IsActive == true;
        // For example, an active job with 37 downloads shows "Sincronizando (37 descargados)...".
        // A null or inactive job shows the default label.
        ButtonSyncLabel = value is null
            ? "Sincronizar SUNAT..."
            : IsImporting
                ? $"Sincronizando ({value.ComprobantesDescargados} descargados)..."
                : "Sincronizar SUNAT...";
    }

    [RelayCommand(CanExecute = nameof(CanExecuteEmpresa))]
    public async Task RefrescarAsync()
    {
        // This guard is needed because the selection hook, the debouncer and the poller call this
        // method directly, bypassing CanExecute.
        if (EmpresaSeleccionada is null) return;
        IsLoading = true;
        StatusMessage = string.IsNullOrWhiteSpace(Q) ? "Cargando archivo digital..." : $"Buscando '{Q}'...";

        try
        {
            GarbebexApiResult<ArchivoListResponse> result;
            // A non-blank Q is trimmed and sent to SearchAsync. Both paths send the same filter,
            // page and page size.
            if (!string.IsNullOrWhiteSpace(Q))
            {
                result = await _archivoApi.SearchAsync(
                    EmpresaSeleccionada.Id,
                    Q.Trim(),
                    BuildFilter(),
                    WithSnippet,
                    Page,
                    PageSize, CancellationToken.None);
            }
            else
            {
                result = await _archivoApi.QueryAsync(
                    EmpresaSeleccionada.Id,
                    BuildFilter(),
                    Page,
                    PageSize, CancellationToken.None);
            }

            // An Ok result with a null Value is reported as an error through the branch below.
            if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is not null)
            {
                Items = new ObservableCollection<XmlDocumentDto>(result.Value.Items);
                Total = result.Value.Total;
                TotalPages = result.Value.TotalPages;
                var modo = string.IsNullOrWhiteSpace(Q) ? "" : " (search)";
                // For example, 200 items of 450 total on page 1 of 3 read "Mostrando 200 de 450 —
                // Página 1 de 3".
                StatusMessage = $"Mostrando {Items.Count} de {Total}{modo} — Página {Page} de {Math.Max(TotalPages, 1)}";
            }
            else
            {
                StatusMessage = HumanizeArchivoError.Map(result);
                _toast?.Show(ToastSeverity.Error, StatusMessage);
            }
        }
        finally
        {
            // Resets the flag even when the request throws.
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecutePagina))]
    private async Task PaginaAnteriorAsync()
    {
        // These guards repeat the CanExecute checks, because CanExecutePagina also depends on
        // IsLoading, and no change notification is wired for it.
        if (Page <= 1) return;
        // Changing Page re-evaluates both paging commands, and then the list reloads for the new
        // page.
        Page--;
        await RefrescarAsync();
    }

    [RelayCommand(CanExecute = nameof(CanExecutePaginaSiguiente))]
    private async Task PaginaSiguienteAsync()
    {
        if (Page >= TotalPages) return;
        Page++;
        await RefrescarAsync();
    }

    // Devuelve apenas encola (HTTP 202). El polling de /jobs/{id} se sigue
    // por separado vía StartJobPolling mientras Worker hace el trabajo
    // pesado contra SUNAT en background.
    [RelayCommand(CanExecute = nameof(CanExecuteEmpresa))]
    private async Task SincronizarAsync()
    {
        if (EmpresaSeleccionada is null) return;
        // Set before the await, so the empresa commands are disabled while the enqueue is pending
        // and a second click cannot enqueue again.
        IsImporting = true;
        StatusMessage = "Encolando sincronización con SUNAT...";
        using var cts = new CancellationTokenSource(SyncEnqueueTimeout);
        try
        {
            var result = await _archivoApi.SyncAsync(
                EmpresaSeleccionada.Id,
                FechaDesde,
                FechaHasta,
                cts.Token);

            // A Conflict outcome gets its own message. Any other failure is mapped to generic
            // text.
            if (result.Outcome != GarbebexApiOutcome.Ok || result.Value is null)
            {
                StatusMessage = result.Outcome == GarbebexApiOutcome.Conflict
                    ? "Ya hay una sincronización en curso para ese período. Esperá a que termine o probá otro rango."
                    : HumanizeArchivoError.Map(result);
                _toast?.Show(ToastSeverity.Warning, StatusMessage);
                IsImporting = false;
                return;
            }

            // Inicializamos el tracker visual con el estado devuelto; el polling lo refresca.
            ActiveJob = new CceJobProgress(
                JobId: result.Value.JobId,
                EmpresaId: EmpresaSeleccionada.Id,
                PeriodoInicio: FechaDesde.ToString("yyyy-MM-dd"),
                PeriodoFin: FechaHasta.ToString("yyyy-MM-dd"),
                Estado: result.Value.Estado,
                ComprobantesDescargados: 0,
                TicketId: null,
                FailCount: 0,
                LastError: null,
                CreatedAt: DateTimeOffset.UtcNow,
                UpdatedAt: DateTimeOffset.UtcNow);

            // Assigning ActiveJob above ran OnActiveJobChanged, so IsImporting now depends on
            // whether the returned Estado counts as active.
            StartJobPolling(EmpresaSeleccionada.Id, result.Value.JobId);
        }
        catch (OperationCanceledException)
        {
            // Reached when the 20 s enqueue timeout fires.
            IsImporting = false;
            StatusMessage = "El servidor no respondió al encolar la sincronización. Reintentá.";
            _toast?.Show(ToastSeverity.Error, StatusMessage);
        }
        catch (Exception)
        {
            IsImporting = false;
            StatusMessage = "Error inesperado al encolar la sincronización.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteEmpresa))]
    private async Task ExportarAsync(string? targetPath)
    {
        // The view passes the chosen path. A null or empty path does nothing.
        if (EmpresaSeleccionada is null || string.IsNullOrEmpty(targetPath)) return;
        IsLoading = true;
        StatusMessage = "Generando ZIP...";
        try
        {
            // Uses the current filter but not Q. The Ok value is the byte count, which N0 formats
            // with the current culture's group separator, for example 1,234,567.
            var result = await _archivoApi.ExportZipAsync(EmpresaSeleccionada.Id, BuildFilter(), targetPath, CancellationToken.None);
            StatusMessage = result.Outcome == GarbebexApiOutcome.Ok
                ? $"ZIP guardado en {targetPath} ({result.Value:N0} bytes)."
                : HumanizeArchivoError.Map(result);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteEmpresa))]
    private async Task DescargarSeleccionadoAsync(string? targetPath)
    {
        // Also requires a selected row.
        if (EmpresaSeleccionada is null || ItemSeleccionado is null || string.IsNullOrEmpty(targetPath)) return;
        IsLoading = true;
        StatusMessage = "Descargando XML...";
        try
        {
            var result = await _archivoApi.DownloadXmlAsync(EmpresaSeleccionada.Id, ItemSeleccionado.Id, targetPath, CancellationToken.None);
            if (result.Outcome == GarbebexApiOutcome.Ok)
            {
                StatusMessage = $"XML guardado en {targetPath} ({result.Value:N0} bytes).";
                _toast?.Show(ToastSeverity.Success, "XML descargado");
            }
            else
            {
                StatusMessage = HumanizeArchivoError.Map(result);
                _toast?.Show(ToastSeverity.Error, StatusMessage);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteEmpresa))]
    private async Task SubirXmlManualAsync(string? sourcePath)
    {
        // A path that does not exist on disk returns silently without a message.
        if (EmpresaSeleccionada is null || string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath)) return;
        IsLoading = true;
        StatusMessage = $"Subiendo {Path.GetFileName(sourcePath)}...";
        try
        {
            // La vista invoca con el File pickeado; la lista se refresca por el SSE (INGEST_OK).
            var result = await _archivoApi.UploadXmlAsync(EmpresaSeleccionada.Id, sourcePath, CancellationToken.None);
            if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is { } r)
            {
                StatusMessage = $"{Path.GetFileName(sourcePath)}: {r.Ingested} ingresado(s), {r.Duplicates} duplicado(s), {r.Rejected} rechazado(s), {r.Errors} error(es).";
                // Success only if at least one document was ingested. For example, 0 ingested and
                // 2 duplicates shows a warning toast.
                _toast?.Show(r.Ingested > 0 ? ToastSeverity.Success : ToastSeverity.Warning, StatusMessage);
            }
            else
            {
                StatusMessage = HumanizeArchivoError.Map(result);
                _toast?.Show(ToastSeverity.Error, StatusMessage);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Has no CanExecute and leaves the current selection untouched.
    /// </summary>
    [RelayCommand]
    private async Task CargarEmpresasAsync()
    {
        IsLoading = true;
        try
        {
            var result = await _api.ListEmpresasAsync(CancellationToken.None);
            if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is not null)
            {
                Empresas = new ObservableCollection<EmpresaCreateResponseDto>(result.Value);
                StatusMessage = $"{Empresas.Count} empresa(s) accesibles.";
            }
            else
            {
                StatusMessage = HumanizeArchivoError.Map(result);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The paging predicates read IsLoading, so they turn false during any request.
    /// </summary>
    private bool CanExecuteEmpresa() => EmpresaSeleccionada is not null && !IsImporting;
    private bool CanExecutePagina() => Page > 1 && !IsLoading;
    private bool CanExecutePaginaSiguiente() => Page < TotalPages && !IsLoading;

    /// <summary>
    /// Each checked type flag adds its code. For example, Factura and Boleta checked give two
    /// codes, and none checked gives null, so no type filter is sent.
    /// </summary>
    public ArchivoFilter BuildFilter()
    {
        var tipos = new System.Collections.Generic.List<string>();
        if (TipoFactura) tipos.Add("01");
        if (TipoBoleta) tipos.Add("03");
        if (TipoNotaCredito) tipos.Add("07");
        if (TipoNotaDebito) tipos.Add("08");

        string? moneda = null;
        // Only exactly one currency selected yields a currency. Both selected or neither gives
        // null.
        if (MonedaPen && !MonedaUsd) moneda = "PEN";
        else if (MonedaUsd && !MonedaPen) moneda = "USD";

        return new ArchivoFilter
        {
            RucEmisor = string.IsNullOrWhiteSpace(RucEmisor) ? null : RucEmisor.Trim(),
            FechaDesde = FechaDesde,
            FechaHasta = FechaHasta,
            Tipos = tipos.Count > 0 ? tipos : null,
            Serie = string.IsNullOrWhiteSpace(Serie) ? null : Serie.Trim(),
            MontoMin = MontoMin,
            MontoMax = MontoMax,
            Moneda = moneda,
            MostrarRechazados = MostrarRechazados,
        };
    }

    /// <summary>
    /// Each call cancels and discards the previous loop, so only one job is polled at a time.
    /// </summary>
    private void StartJobPolling(Guid empresaId, Guid jobId)
    {
        try
        {
            _jobPollCts?.Cancel();
            _jobPollCts?.Dispose();
        }
        catch { }
        _jobPollCts = new CancellationTokenSource();
        var token = _jobPollCts.Token;

        _jobPollTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, which leaves time for the initial ActiveJob to show
                    // before it is overwritten.
                    await Task.Delay(JobPollInterval, token).ConfigureAwait(false);

                    var poll = await _archivoApi.GetJobAsync(empresaId, jobId, token).ConfigureAwait(false);
                    // Checked again after the await so that a cancelled loop never posts a stale
                    // snapshot.
                    if (token.IsCancellationRequested) break;

                    // A non-Ok or empty poll is ignored, and the loop tries again after the next
                    // interval.
                    if (poll.Outcome == GarbebexApiOutcome.Ok && poll.Value is not null)
                    {
                        var snapshot = poll.Value;
                        var terminal = !snapshot.IsActive;

                        // Bound properties change only on the UI thread, so the update is posted
                        // there and awaited.
                        await _postToUi(() =>
                        {
                            // Clearing ActiveJob already resets IsImporting through
                            // OnActiveJobChanged. The explicit assignment keeps the terminal
                            // branch self-contained.
                            ActiveJob = terminal ? null : snapshot;
                            if (terminal)
                            {
                                IsImporting = false;
                                StatusMessage = snapshot.IsCompleted
                                    ? $"Sincronización OK — {snapshot.ComprobantesDescargados} comprobantes."
                                    : $"Sincronización terminó con estado {snapshot.Estado}.";
                            }
                        }).ConfigureAwait(false);

                        if (terminal)
                        {
                            // Leave the terminal refresh after the _postToUi call so the final
                            // status and IsImporting are set before the list is reloaded.
                            await _postToUi(() => _ = RefrescarAsync()).ConfigureAwait(false);
                            // Once the job ends, polling stops after this single reload.
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from either Delay or GetJobAsync ends the loop.
                    break;
                }
                catch
                {
                    // Polling best-effort; failures transient no rompen el flow principal.
                }
            }
        }, token);
    }
}
