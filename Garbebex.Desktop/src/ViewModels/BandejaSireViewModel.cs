using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels
{
    /// <summary>
    /// Tab 4: Comprobantes SIRE. Lets the user pick a company + period + libro and view
    /// the comprobantes for that scope. Descargar reads the cached comprobantes and, when
    /// none are cached, enqueues an import and waits for it to finish.
    /// </summary>
    public sealed partial class BandejaSireViewModel : ObservableObject, IDisposable
    {
        private readonly IGarbebexApiClient _api;
        private readonly ISireEventStreamClient? _eventStream;
        private CancellationTokenSource? _sseCts;
        private Guid? _currentJobId;
        private Task? _sseTask;

        public BandejaSireViewModel(IGarbebexApiClient api)
            : this(api, eventStream: null, clockOverride: null)
        {
        }

        public BandejaSireViewModel(
            IGarbebexApiClient api,
            ISireEventStreamClient? eventStream,
            Func<DateTime>? clockOverride = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _eventStream = eventStream;
            _clockOverride = clockOverride;
            // Default to previous month: SUNAT does not expose the in-progress period, and
            // landing on an empty grid for the current month is confusing UX.
            Periodo = PreviousPeriodYyyyMm();
        }

        public void Dispose()
        {
            try
            {
                // Cancelling stops the SSE loop; the task itself is not awaited, so it may still
                // be finishing after Dispose returns.
                _sseCts?.Cancel();
                _sseCts?.Dispose();
                _sseCts = null;
            }
            catch (ObjectDisposedException) { /* already disposed */ }
        }

        // ---- selection ---------------------------------------------------------

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DescargarCommand))]
        private EmpresaCreateResponseDto? _empresaSeleccionada;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DescargarCommand))]
        private string _periodo; // YYYYMM

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DescargarCommand))]
        private string _libroActivo = "RCE";

        [ObservableProperty]
        private ObservableCollection<EmpresaCreateResponseDto> _empresas = new();

        [ObservableProperty]
        private ObservableCollection<SireListItemDto> _comprobantes = new();

        [ObservableProperty]
        private string _filtro = string.Empty;

        [ObservableProperty]
        private SireListItemDto? _comprobanteSeleccionado;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private bool _isImporting;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        // ---- Scope-change handlers ---------------------------------------------
        // Switching empresaSeleccionada/periodo/libro clears the visible grid until
        // the user explicitly hits Descargar again — otherwise the operator sees
        // stale comprobantes labelled with the new scope.
        partial void OnEmpresaSeleccionadaChanged(EmpresaCreateResponseDto? value)
        {
            // The subscription is restarted before the grid is cleared so events for the previous
            // empresa stop as early as possible.
            RestartSseSubscription(value);
            LimpiarGrillaPorCambioDeScope();
        }

        partial void OnPeriodoChanged(string value)
        {
            // EsPeriodoEnCurso and MensajePeriodoEnCurso depend on Periodo — raise
            // the dependents so the view rebinds without another keystroke.
            OnPropertyChanged(nameof(EsPeriodoEnCurso));
            OnPropertyChanged(nameof(MensajePeriodoEnCurso));
            LimpiarGrillaPorCambioDeScope();
        }

        partial void OnLibroActivoChanged(string value)
        {
            LimpiarGrillaPorCambioDeScope();
        }

        // Totals must move when the underlying collection or the RUC/razón filter
        // changes, otherwise the "TotalComprobantes / IGV / Monto" strip becomes
        // stale relative to what the grid is actually showing. Raising on the base
        // Comprobantes collection covers Refresh; the Filtro partial covers typing.
        partial void OnComprobantesChanged(ObservableCollection<SireListItemDto> value)
        {
            OnPropertyChanged(nameof(TotalComprobantes));
            OnPropertyChanged(nameof(TotalIgv));
            OnPropertyChanged(nameof(TotalMonto));
            OnPropertyChanged(nameof(DescargarButtonLabel));
        }

        partial void OnFiltroChanged(string value)
        {
            OnPropertyChanged(nameof(TotalComprobantes));
            OnPropertyChanged(nameof(TotalIgv));
            OnPropertyChanged(nameof(TotalMonto));
        }

        partial void OnIsLoadingChanged(bool value)
        {
            OnPropertyChanged(nameof(DescargarButtonLabel));
        }

        partial void OnIsImportingChanged(bool value)
        {
            OnPropertyChanged(nameof(DescargarButtonLabel));
        }

        // ---- computed props ----------------------------------------------------

        public int TotalComprobantes => Filtrados().Count();
        /// <summary>
        /// Null Igv or Total counts as zero, so a row without amounts still adds to
        /// TotalComprobantes but not to the sums.
        /// </summary>
        public decimal TotalIgv => Filtrados().Sum(c => c.Igv ?? 0m);
        public decimal TotalMonto => Filtrados().Sum(c => c.Total ?? 0m);

        /// <summary>
        /// Blows away the loaded comprobantes when the operator changes scope. If
        /// there was nothing loaded and no import in flight, nothing is changed and
        /// no status message is emitted.
        /// </summary>
        private void LimpiarGrillaPorCambioDeScope()
        {
            // Skipping when empty and no import is in flight avoids replacing the collection and
            // avoids a status message on the initial scope assignments.
            if (Comprobantes.Count == 0 && _currentJobId is null) return;
            // The import in flight belonged to the old scope: dropping its id stops the poll and
            // makes its SSE events ignored, so its result never lands under the new scope.
            _currentJobId = null;
            // A new collection is assigned rather than Clear(), because only assignment raises
            // OnComprobantesChanged and refreshes the totals and button label.
            Comprobantes = new ObservableCollection<SireListItemDto>();
            StatusMessage = "Selección cambiada — elegí Descargar para cargar el período.";
        }

        public string DescargarButtonLabel
        {
            get
            {
                if (IsImporting) return "Consultando SUNAT…";
                if (IsLoading) return "Cargando…";
                return Comprobantes.Count > 0 ? "Refrescar" : "Descargar";
            }
        }

        /// <summary>
        /// True when the selected Periodo matches the in-progress calendar month —
        /// SUNAT doesn't expose that period, so the grid is expected to be empty.
        /// The view swaps the "Sin comprobantes" placeholder for an explanatory one
        /// when this is true.
        /// </summary>
        public bool EsPeriodoEnCurso => Periodo == CurrentPeriodYyyyMm();

        /// <summary>
        /// Spanish copy for the empty-state message body. Only meaningful when
        /// <see cref="EsPeriodoEnCurso"/> is true; empty otherwise so the view doesn't
        /// flash a stale message during a transition.
        /// </summary>
        public string MensajePeriodoEnCurso
        {
            get
            {
                // Only reached for the current period, so ParseYyyyMm normally gets a valid value
                // here.
                if (!EsPeriodoEnCurso) return string.Empty;
                var (anio, mes) = ParseYyyyMm(Periodo);
                var mesNombre = MesEnEspañol(mes);
                // Example: Periodo "202405" gives "mayo 2024" with availability from 15 de junio
                // 2024; December rolls over to enero of the next year.
                var nextMonth = new DateTime(anio, mes, 1).AddMonths(1);
                var renewalMes = MesEnEspañol(nextMonth.Month);
                return $"SIRE no expone el período en curso. Las boletas de {mesNombre} {anio} " +
                       $"estarán disponibles a partir del 15 de {renewalMes} {nextMonth.Year}. " +
                       "Para boletas tiempo real, usá Archivo Digital (próximo release).";
            }
        }

        // Source of "now" — tests inject a fixed DateTime via the constructor.
        private readonly Func<DateTime>? _clockOverride;

        private IEnumerable<SireListItemDto> Filtrados()
        {
            // A blank or whitespace filter shows every row; otherwise the trimmed text matches
            // razón social or RUC case-insensitively as a substring.
            if (string.IsNullOrWhiteSpace(Filtro)) return Comprobantes;
            var q = Filtro.Trim();
            return Comprobantes.Where(c =>
                (c.RazonSocialCounterparty?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (c.RucCounterparty?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // ---- commands ----------------------------------------------------------

        [RelayCommand]
        public async Task LoadEmpresasAsync(CancellationToken ct)
        {
            var r = await _api.ListEmpresasAsync(ct).ConfigureAwait(true);
            if (r.Outcome == GarbebexApiOutcome.Ok && r.Value is not null)
            {
                Empresas = new ObservableCollection<EmpresaCreateResponseDto>(r.Value);
                StatusMessage = $"{Empresas.Count} empresas";
            }
            else
            {
                StatusMessage = MapError(r.Outcome);
            }
        }

        [RelayCommand(CanExecute = nameof(CanDescargar))]
        public async Task DescargarAsync(CancellationToken ct)
        {
            if (EmpresaSeleccionada is null) return;
            IsLoading = true;
            try
            {
                // StatusMessage follows the progress reported by the API client. When the
                // total is unknown, only the loaded count is shown.
                StatusMessage = "Cargando…";
                var progress = new Progress<(int Loaded, int Total)>(p =>
                {
                    // Progress<T> posts to the context captured at construction, which is the UI
                    // thread when this command starts there.
                    StatusMessage = p.Total > 0
                        ? $"Cargando {p.Loaded} / {p.Total} boletas…"
                        : $"Cargando {p.Loaded} boletas…";
                });

                // ---- Pass 1: cache-first read ---------------------------------
                // If the period is already imported, the grid can paint
                // immediately — no import job, no polling.
                var r = await _api.ListSireAsync(
                    EmpresaSeleccionada.Id,
                    Periodo,
                    LibroActivo,
                    progress,
                    ct).ConfigureAwait(true);

                // An Ok result with an empty array falls through to the import path, the same as
                // NotFound, so an empty cached period triggers a fresh import.
                if (r.Outcome == GarbebexApiOutcome.Ok && r.Value is { Length: > 0 } arr)
                {
                    Comprobantes = new ObservableCollection<SireListItemDto>(r.Value);
                    StatusMessage = $"{Comprobantes.Count} comprobantes • Periodo {Periodo} • {LibroActivo}";
                    return;
                }

                // Pass 2: nothing cached (NotFound or an empty result) — enqueue an
                // import. Any other outcome is an error and stops here.
                if (r.Outcome != GarbebexApiOutcome.Ok && r.Outcome != GarbebexApiOutcome.NotFound)
                {
                    Comprobantes = new ObservableCollection<SireListItemDto>();
                    StatusMessage = MapError(r.Outcome);
                    return;
                }

                // The grid is cleared before importing so the button label and totals reflect an
                // empty period while SUNAT is being queried.
                Comprobantes = new ObservableCollection<SireListItemDto>();

                IsImporting = true;
                try
                {
                    // The import API takes a list of libros; only the active one is requested.
                    var imp = await _api.ImportarSireAsync(
                        EmpresaSeleccionada.Id,
                        new SireImportRequestDto(Periodo, new[] { LibroActivo }),
                        ct).ConfigureAwait(true);

                    // Only the first enqueued job is tracked; the request names a single libro, so
                    // a single job is expected.
                    Guid? firstJobId = imp.Outcome == GarbebexApiOutcome.Ok
                        ? imp.Value?.Enqueued?.FirstOrDefault()?.JobId
                        : null;
                    if (firstJobId is null)
                    {
                        // Conflict with error code import_en_vuelo means another import for
                        // this period is already running. Surface it distinctly from the
                        // generic Conflict copy so the operator waits instead of retrying.
                        if (imp.Outcome == GarbebexApiOutcome.Conflict &&
                            imp.ErrorCode == "import_en_vuelo")
                        {
                            // A Conflict with this code means another import for the period is
                            // already running, so the operator is told to wait rather than retry.
                            StatusMessage = "Ya hay un import en curso para este periodo. Esperá unos segundos…";
                        }
                        else
                        {
                            StatusMessage = MapError(imp.Outcome);
                        }
                        return;
                    }

                    // Track the active job in the same field the SSE handler consults so an
                    // SSE event for this id can finish the import while we are polling.
                    _currentJobId = firstJobId.Value;
                    StatusMessage = $"Consultando a SUNAT ({LibroActivo})…";

                    // Polls the job at PollInterval up to PollDeadline. If the SSE handler
                    // finishes the job first, the poll stops and returns null.
                    var job = await PollJobUntilTerminalAsync(
                        EmpresaSeleccionada.Id,
                        firstJobId.Value,
                        ct).ConfigureAwait(true);

                    if (job is null || _currentJobId is null)
                    {
                        // Deadline elapsed or the session is not authorised. If the SSE
                        // handler already handled the job, or the scope changed, the status
                        // is already set.
                        if (_currentJobId is not null)
                        {
                            StatusMessage = "SUNAT sigue respondiendo. Volvé a apretar Descargar en unos segundos.";
                        }
                        return;
                    }

                    if (job.CodEstadoProceso == "03")
                    {
                        // Status "03" is the successful terminal code, matching the SSE handler,
                        // and triggers a reload of the cached comprobantes.
                        await ReloadFromServerAsync(EmpresaSeleccionada.Id, ct).ConfigureAwait(true);
                    }
                    else
                    {
                        // Render the parsed SUNAT code + Spanish message so the operator
                        // knows what to do, then leave the grid in its current state.
                        StatusMessage = SunatJobFailMessage(job);
                    }
                }
                finally
                {
                    IsImporting = false;
                    // Clearing the id in finally means a late SSE event for this job is ignored
                    // after the command ends, whether it succeeded, failed, timed out or was
                    // cancelled.
                    _currentJobId = null;
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        // Re-pulls the cached comprobantes from the API and rebinds the grid. Fired once
        // an import completes successfully.
        private async Task ReloadFromServerAsync(Guid empresaId, CancellationToken ct)
        {
            var progress = new Progress<(int Loaded, int Total)>(p =>
            {
                StatusMessage = p.Total > 0
                    ? $"Cargando {p.Loaded} / {p.Total} boletas…"
                    : $"Cargando {p.Loaded} boletas…";
            });

            var r = await _api.ListSireAsync(empresaId, Periodo, LibroActivo, progress, ct).ConfigureAwait(true);
            if (r.Outcome == GarbebexApiOutcome.Ok && r.Value is not null)
            {
                Comprobantes = new ObservableCollection<SireListItemDto>(r.Value);
                StatusMessage = r.Value.Length == 0
                    ? $"SUNAT no devolvió comprobantes para {LibroActivo} {Periodo}."
                    : $"{r.Value.Length} comprobantes • Periodo {Periodo} • {LibroActivo}";
            }
            else
            {
                StatusMessage = MapError(r.Outcome);
            }
        }

        private async Task<SireJobStatusDto?> PollJobUntilTerminalAsync(
            Guid empresaId, Guid jobId, CancellationToken ct)
        {
            // Deadline-bounded poll. We return the first job status the API hands back,
            // and give up on an unauthorised session or when the deadline passes.
            // Cancellation propagates — caller decides what UI to show.
            var deadline = DateTime.UtcNow + PollDeadline;
            while (DateTime.UtcNow < deadline)
            {
                // The delay comes before the first GET, so a job is never queried immediately
                // after enqueue; with defaults that is at most about 60 polls of 2 seconds each
                // within the 2 minute deadline.
                await Task.Delay(PollInterval, ct).ConfigureAwait(true);
                // The SSE handler clears _currentJobId when it reaches a terminal state; checking
                // it after the delay lets the poll stop without issuing another GET.
                if (_currentJobId is null) return null; // SSE handler already finished us

                var r = await _api.GetSireJobAsync(empresaId, jobId, ct).ConfigureAwait(true);
                // Any Ok response with a body ends the poll, whatever CodEstadoProceso it carries,
                // so the caller treats a non-"03" status as a failure even if the job is still
                // running.
                if (r.Outcome == GarbebexApiOutcome.Ok && r.Value is { } job)
                {
                    return job;
                }

                // 401/403 won't resolve themselves; bail out so we don't spin the loop on
                // an unauthorised session.
                if (r.Outcome == GarbebexApiOutcome.Unauthorized ||
                    r.Outcome == GarbebexApiOutcome.Forbidden)
                {
                    return null;
                }
            }

            return null;
        }

        // Renders "<codigo> <mensaje>" for a SUNAT failure.
        private static string SunatJobFailMessage(SireJobStatusDto job)
        {
            var (codigo, mensaje) = SunatErrorParser.Parse(job.LastFailReason, job.DesEstadoProceso);
            // Codigo and mensaje come from SunatErrorParser, which takes the fail reason and the
            // process description.
            return $"{codigo} {mensaje}";
        }

        /// <summary>
        /// Loading and importing states block re-entry, so only one Descargar runs at a time.
        /// </summary>
        private bool CanDescargar() =>
            EmpresaSeleccionada is not null &&
            !string.IsNullOrWhiteSpace(Periodo) &&
            Periodo.Length == 6 &&
            !IsLoading &&
            !IsImporting;

        private static string MapError(GarbebexApiOutcome o) => o switch
        {
            GarbebexApiOutcome.Unauthorized => "Tu sesión expiró.",
            GarbebexApiOutcome.Forbidden => "No tenés acceso a esta empresa.",
            GarbebexApiOutcome.NotFound => "Empresa no encontrada.",
            GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local.",
            GarbebexApiOutcome.SunatUnavailable => "SUNAT no respondió.",
            _ => "Error al consultar la bandeja.",
        };

        private string PreviousPeriodYyyyMm()
        {
            // Example: a clock at 2024-01-10 gives "202312", since AddMonths crosses the year.
            var d = Now().AddMonths(-1);
            return $"{d.Year:D4}{d.Month:D2}";
        }

        private string CurrentPeriodYyyyMm()
        {
            var d = Now();
            return $"{d.Year:D4}{d.Month:D2}";
        }

        /// <summary>
        /// All period defaults and EsPeriodoEnCurso go through this, so an injected clock controls
        /// them; the value is UTC, so near a month boundary it can differ from local Peru time.
        /// </summary>
        private DateTime Now() => _clockOverride?.Invoke() ?? DateTime.UtcNow;

        private static (int Anio, int Mes) ParseYyyyMm(string? yyyymm)
        {
            if (yyyymm is { Length: 6 }
                && int.TryParse(yyyymm.AsSpan(0, 4), out var anio)
                && int.TryParse(yyyymm.AsSpan(4, 2), out var mes)
                && mes is >= 1 and <= 12)
            {
                return (anio, mes);
            }
            // An unparseable value falls back to the current UTC month, ignoring the injected
            // clock.
            var now = DateTime.UtcNow;
            return (now.Year, now.Month);
        }

        // Lightweight ES month name; avoids pulling CultureInfo for one string lookup.
        private static string MesEnEspañol(int mes) => mes switch
        {
            1 => "enero",
            2 => "febrero",
            3 => "marzo",
            4 => "abril",
            5 => "mayo",
            6 => "junio",
            7 => "julio",
            8 => "agosto",
            9 => "septiembre",
            10 => "octubre",
            11 => "noviembre",
            12 => "diciembre",
            _ => "?",
        };

        /// <summary>
        /// Tears down the SSE task and starts a fresh subscription scoped to the new
        /// empresa. Called whenever EmpresaSeleccionada changes so we don't receive
        /// events for the old empresa after the user switched. The old CTS is
        /// cancelled but not awaited — the running loop observes the cancellation
        /// and terminates on its own.
        /// </summary>
        private void RestartSseSubscription(EmpresaCreateResponseDto? empresa)
        {
            try
            {
                _sseCts?.Cancel();
                _sseCts?.Dispose();
            }
            catch (ObjectDisposedException) { /* already cancelled/disposed */ }
            // _sseCts is nulled even when Cancel or Dispose threw, so the next restart or Dispose
            // never touches the old source again.
            _sseCts = null;
            // With no empresa or no event stream, no subscription runs and imports finish only
            // through polling.
            if (empresa is null || _eventStream is null)
            {
                return;
            }
            _sseCts = new CancellationTokenSource();
            var token = _sseCts.Token;
            var empresaId = empresa.Id;
            // The token is captured before the task starts so a later restart, which replaces
            // _sseCts, cancels only this loop and not the new one.
            _sseTask = Task.Run(() => RunSseLoopAsync(empresaId, token), token);
        }

        private async Task RunSseLoopAsync(Guid empresaId, CancellationToken ct)
        {
            if (_eventStream is null) return;
            try
            {
                await foreach (var evt in _eventStream.SubscribeAsync(empresaId, ct).ConfigureAwait(false))
                {
                    // The token is checked between events so a switch of empresa stops handling
                    // even if the stream yields another item before observing cancellation.
                    if (ct.IsCancellationRequested) break;
                    // The loop runs on the thread pool; the handler sets bound properties, so it
                    // runs on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => HandleSseEventAsync(empresaId, evt, ct)).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected on switch / dispose.
            }
            catch (Exception)
            {
                // Network/SSE failure — silent. UI will see updates via the explicit
                // Descargar button or a re-subscription when EmpresaSeleccionada
                // changes again. Not surfaced to StatusMessage so it doesn't overwrite
                // the import status.
            }
        }

        /// <summary>
        /// Filters by jobId and advances UI on terminal states: a successful job
        /// reloads the grid, a failed one shows SUNAT's reason.
        /// </summary>
        private async Task HandleSseEventAsync(
            Guid empresaId, SireEvent evt, CancellationToken ct)
        {
            if (!string.Equals(evt.Event, "JOB_STATE_CHANGED", StringComparison.Ordinal)) return;
            // Events arrive for every job of the empresa; only the job started by the current
            // Descargar is acted on, and nothing is done when no import is in flight.
            if (_currentJobId is null) return; // Not our job — ignore.
            if (!Guid.TryParse(evt.JobId, out var eventId)) return;
            if (eventId != _currentJobId.Value) return; // Belongs to another in-flight job.

            var toStatus = evt.To;
            if (toStatus == "03")
            {
                await ReloadFromServerAsync(empresaId, ct).ConfigureAwait(true);
                // IsImporting is cleared here as well as in DescargarAsync's finally so the button
                // label updates as soon as the event arrives.
                IsImporting = false;
                _currentJobId = null;
            }
            else if (toStatus == "04"
                  || toStatus == "FAILED"
                  || toStatus == "FAILED_GIVE_UP")
            {
                // SSE payload doesn't ship the verbatim SUNAT msg, so GET the job for
                // the parser to walk. If the GET fails (network blip), fall back to
                // the generic Spanish copy and let the operator retry.
                var r = await _api.GetSireJobAsync(empresaId, eventId, ct).ConfigureAwait(true);
                if (r.Outcome == GarbebexApiOutcome.Ok && r.Value is { } job)
                {
                    StatusMessage = SunatJobFailMessage(job);
                }
                else
                {
                    StatusMessage = "SUNAT rechazó la descarga.";
                }
                IsImporting = false;
                _currentJobId = null;
            }
        }

        /// <summary>
        /// Internal and settable so tests can shorten the poll interval and deadline.
        /// </summary>
        internal TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

        // Caps the in-flight wait at 2 minutes. After that the manual "Descargar"
        // button is the escape hatch.
        internal TimeSpan PollDeadline { get; set; } = TimeSpan.FromMinutes(2);
    }
}
