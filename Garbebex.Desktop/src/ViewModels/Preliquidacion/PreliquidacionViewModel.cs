/*
 * Drives a monthly pre-liquidation screen for one selected company at a time. It loads the company
 * list, then sends calculate, reload, classification, regime and purchase-exclusion requests for
 * the chosen company and month to two API clients. Whatever snapshot comes back is copied into
 * flat observable properties. The relay commands are enabled or disabled from the selected
 * company, the busy flag IsCalculando and the closed-period flag, and the generated change
 * notifications re-evaluate them. Changing the company or the period clears the closed flag. After
 * a successful save, each save command calls CalcularAsync if it is allowed, so the figures on
 * screen follow the saved setting.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Models.Preliquidacion;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.Services.Archivo;
using Garbebex.Desktop.Services.Preliquidacion;

namespace Garbebex.Desktop.ViewModels.Preliquidacion;

/// <summary>
/// ViewModel de la pre-liquidación mensual (multi-tenant).
/// Lee el PreliquidacionSnapshot del empresas-api y muestra el IGV + observaciones
/// (nunca recalcula localmente — regla "el servidor es la fuente"). La empresa activa
/// se inyecta/elige; el back-office del contador opera tenant a tenant con la misma UI.
/// </summary>
public sealed partial class PreliquidacionViewModel : ObservableObject
{
    /// <summary>
    /// Snapshot endpoints go through this client: calculate, read and the event history of a
    /// period.
    /// </summary>
    private readonly IPreliquidacionApiClient _api;
    /// <summary>
    /// Company-level calls go through this client: the company list, regime, classification, and
    /// the purchase records that are listed and patched.
    /// </summary>
    private readonly IGarbebexApiClient _garbebex;
    /// <summary>
    /// Optional; every use goes through ?., so without a toast service the notifications are
    /// skipped and nothing else changes.
    /// </summary>
    private readonly IToastService? _toast;

    public PreliquidacionViewModel(
        IPreliquidacionApiClient api,
        IGarbebexApiClient garbebex,
        IToastService? toast = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _garbebex = garbebex ?? throw new ArgumentNullException(nameof(garbebex));
        _toast = toast;
        // The period starts on day 1 of the current local month. Writing the backing field
        // directly does not run OnPeriodoChanged during construction. A clock reading on any day N
        // of a month gives day 1 of that same month.
        var now = DateTime.Now;
        _periodo = new DateOnly(now.Year, now.Month, 1);
    }

    // -----------------------------------------------------------------
    // Empresa (selector)
    // -----------------------------------------------------------------

    [ObservableProperty]
    private ObservableCollection<EmpresaCreateResponseDto> _empresas = new();

    /// <summary>
    /// The selected company gates all seven commands. Changing it also runs
    /// OnEmpresaSeleccionadaChanged, which reloads the editors from the new company.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CalcularCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecargarCommand))]
    [NotifyCanExecuteChangedFor(nameof(VerHistorialCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarRegimenCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarClasificacionCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadComprasCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarExclusionesCommand))]
    private EmpresaCreateResponseDto? _empresaSeleccionada;

    /// <summary>Régimen tributario IGV editable de la empresa seleccionada (GENERAL, NRUS, RER, RMT).</summary>
    public IReadOnlyList<string> RegimenOptions { get; } = new[] { "GENERAL", "NRUS", "RER", "RMT" };

    /// <summary>
    /// Starts as GENERAL and is overwritten from the company each time the selection changes.
    /// </summary>
    [ObservableProperty]
    private string _regimenTributarioSeleccionado = "GENERAL";

    /// <summary>Rubros fiscales (catálogo de 5-IGV.txt) para el ajuste Restaurantes/Hotelería.</summary>
    public IReadOnlyList<string> RubroOptions { get; } = new[]
    {
        SinEspecificar, "RESTAURANTE", "HOTEL", "COMERCIO", "SERVICIOS", "MANUFACTURA", "AGRO", "OTRO"
    };

    /// <summary>
    /// The chosen value is sent unchanged as the region by GuardarClasificacionAsync.
    /// </summary>
    public IReadOnlyList<string> RegionOptions { get; } = new[] { "GENERAL", "AMAZONIA", "LORETO" };

    /// <summary>
    /// A display-only sentinel for "no rubro". GuardarClasificacionAsync turns it into null, so
    /// this text is never sent as a rubro.
    /// </summary>
    private const string SinEspecificar = "(sin especificar)";

    /// <summary>
    /// Copies the company's stored regime, rubro and region into the editors. A blank value, or a
    /// null selection, falls back to the defaults through the ?. checks. The snapshot figures and
    /// the history are not reset here.
    /// </summary>
    partial void OnEmpresaSeleccionadaChanged(EmpresaCreateResponseDto? value)
    {
        RegimenTributarioSeleccionado = string.IsNullOrWhiteSpace(value?.RegimenTributario)
            ? "GENERAL" : value!.RegimenTributario!;
        RubroSeleccionado = string.IsNullOrWhiteSpace(value?.Rubro) ? SinEspecificar : value!.Rubro;
        RegionSeleccionada = string.IsNullOrWhiteSpace(value?.RegionTributaria)
            ? "GENERAL" : value!.RegionTributaria!;
        // A closed flag left from the previous company would keep Calcular disabled for the new
        // one.
        PeriodoCerrado = false;
        // The purchase rows belong to the previous company, so they are dropped and the panel is
        // hidden until LoadComprasAsync runs again.
        Compras = new ObservableCollection<CompraExclusionRow>();
        ComprasVisible = false;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GuardarClasificacionCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadComprasCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarExclusionesCommand))]
    private string _rubroSeleccionado = SinEspecificar;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GuardarClasificacionCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadComprasCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarExclusionesCommand))]
    private string _regionSeleccionada = "GENERAL";

    /// <summary>
    /// Changing the period re-evaluates Calcular. OnPeriodoChanged then clears the closed flag and
    /// refreshes PeriodoTexto.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CalcularCommand))]
    private DateOnly _periodo;

    partial void OnPeriodoChanged(DateOnly value)
    {
        PeriodoCerrado = false;
        // PeriodoTexto is computed, so the binding only refreshes because of this explicit
        // notification.
        OnPropertyChanged(nameof(PeriodoTexto));
    }

    /// <summary>
    /// Snapshot and history calls send the period as "yyyy-MM", while LoadComprasAsync sends
    /// "yyyyMM". For month 3 of year 2025 these give "2025-03" and "202503".
    /// </summary>
    public string PeriodoTexto => Periodo.ToString("yyyy-MM");

    // -----------------------------------------------------------------
    // Snapshot + desglose
    // -----------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SinProblemas))]
    private PreliquidacionDto? _snapshot;

    /// <summary>
    /// The five amounts below are written only by ApplySnapshot, which sets them to 0 when there is
    /// no snapshot.
    /// </summary>
    [ObservableProperty]
    private decimal _igvCompras;

    [ObservableProperty]
    private decimal _igvVentas;

    [ObservableProperty]
    private decimal _creditoFiscal;

    [ObservableProperty]
    private decimal _igvAPagar;

    /// <summary>Pago a cuenta de renta (NRUS/RER/RMT) — no es IGV.</summary>
    [ObservableProperty]
    private decimal _rentaPagoACuenta;

    /// <summary>Etiqueta del régimen ("NRUS · cuota fija", "RER · 1.5%", ...).</summary>
    [ObservableProperty]
    private string _regimenLabel = "—";

    /// <summary>Versión de las reglas aplicadas al cálculo (auto-update o fallback local).</summary>
    [ObservableProperty]
    private string? _rulesVersion;

    // -----------------------------------------------------------------
    // Observaciones (problemas vs. notas informativas)
    // -----------------------------------------------------------------

    [ObservableProperty]
    private ObservableCollection<ObservacionDto> _observaciones = new();

    /// <summary>
    /// The derived lists are rebuilt on every read, and only replacing the whole collection raises
    /// these notifications. Adding items to the existing collection would leave the problem and
    /// info views stale.
    /// </summary>
    partial void OnObservacionesChanged(ObservableCollection<ObservacionDto> value)
    {
        OnPropertyChanged(nameof(ObservacionesProblemas));
        OnPropertyChanged(nameof(ObservacionesInfo));
        OnPropertyChanged(nameof(SinProblemas));
        OnPropertyChanged(nameof(TieneProblemas));
        OnPropertyChanged(nameof(TieneInfo));
        OnPropertyChanged(nameof(InfoHeader));
    }

    /// <summary>Problemas (descuadres, datos faltantes) — lo único actionable de fondo.</summary>
    public IReadOnlyList<ObservacionDto> ObservacionesProblemas =>
        Observaciones.Where(o => o.Severidad is "WARNING" or "ERROR").ToList();

    /// <summary>Info granular del cálculo (un item por deducción) — colapsada por default.</summary>
    public IReadOnlyList<ObservacionDto> ObservacionesInfo =>
        Observaciones.Where(o => o.Severidad is not ("WARNING" or "ERROR")).ToList();

    /// <summary>
    /// SinProblemas needs a snapshot, so an empty screen never shows "no problems". It is also
    /// raised through the notification on Snapshot.
    /// </summary>
    public bool SinProblemas => Snapshot is not null && ObservacionesProblemas.Count == 0;
    public bool TieneProblemas => ObservacionesProblemas.Count > 0;
    public bool TieneInfo => ObservacionesInfo.Count > 0;
    public string InfoHeader => $"Notas informativas ({ObservacionesInfo.Count})";

    /// <summary>Historial del snapshot del período (F-PRELIQ-calc).</summary>
    [ObservableProperty]
    private ObservableCollection<PreliquidacionEventDto> _eventos = new();

    /// <summary>Comparativo de conceptos vs SUNAT (Si-No en la prueba 2026-06-30 §3.10).</summary>
    [ObservableProperty]
    private ObservableCollection<ComparacionConceptoDto> _comparacionConceptos = new();

    /// <summary>
    /// Set in ApplySnapshot to true only when the snapshot brings at least one comparison concept.
    /// </summary>
    [ObservableProperty]
    private bool _tieneComparacionSunat;

    /// <summary>Compras del período con toggle de exclusión para el cálculo del débito fiscal.</summary>
    [ObservableProperty]
    private ObservableCollection<CompraExclusionRow> _compras = new();

    /// <summary>
    /// Turned on by LoadComprasAsync and off when the company changes.
    /// </summary>
    [ObservableProperty]
    private bool _comprasVisible;

    /// <summary>
    /// Only CalcularAsync toggles this flag. While a calculation is pending, it disables all seven
    /// commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CalcularCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecargarCommand))]
    [NotifyCanExecuteChangedFor(nameof(VerHistorialCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarRegimenCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarClasificacionCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadComprasCommand))]
    [NotifyCanExecuteChangedFor(nameof(GuardarExclusionesCommand))]
    private bool _isCalculando;

    [ObservableProperty]
    private string _statusMessage = "Seleccioná una empresa y un período.";

    /// <summary>
    /// Set when any observation of the applied snapshot has the code SIN_DATOS_SIRE.
    /// </summary>
    [ObservableProperty]
    private bool _sinDatosSire;

    /// <summary>
    /// True cuando el snapshot actual se calculó con los XML crudos (SIRE_QUERY sin
    /// ingresar a sire.sunat.gob.pe) — banda violeta "datos desde caché/SIRE".
    /// </summary>
    [ObservableProperty]
    private bool _datosDesdeCache;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _historialVisible;

    /// <summary>
    /// Set when the server answers a calculation with a closed-period conflict. It blocks only
    /// Calcular; reading, history and saving stay available.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CalcularCommand))]
    private bool _periodoCerrado;

    // -----------------------------------------------------------------
    // Commands
    // -----------------------------------------------------------------

    [RelayCommand]
    public async Task LoadEmpresasAsync(CancellationToken ct)
    {
        // ConfigureAwait(true) resumes on the captured context, where the bound properties are
        // then assigned.
        var r = await _garbebex.ListEmpresasAsync(ct).ConfigureAwait(true);
        if (r.Outcome == GarbebexApiOutcome.Ok && r.Value is not null)
        {
            // The collection is replaced, not cleared and refilled, so a single change
            // notification reaches the selector.
            Empresas = new ObservableCollection<EmpresaCreateResponseDto>(r.Value);
            StatusMessage = $"{Empresas.Count} empresa(s) cargada(s).";
        }
        else
        {
            SetError(HumanizePreliquidacionError.Map(r));
        }
    }

    [RelayCommand(CanExecute = nameof(CanCalcular))]
    public async Task CalcularAsync()
    {
        // The CanExecute check already covers this, but the save commands also call CalcularAsync
        // directly, so the guard is kept.
        if (EmpresaSeleccionada is null) return;
        // The flag is raised before the first await, and the finally block lowers it. A thrown
        // exception therefore cannot leave every command disabled.
        IsCalculando = true;
        ClearError();
        StatusMessage = "Calculando " + PeriodoTexto + "...";
        try
        {
            // force is always false here; the snapshot comes back from the server, and this
            // class never calculates the tax itself.
            var result = await _api.CalcularAsync(
                EmpresaSeleccionada.Id, PeriodoTexto, force: false, CancellationToken.None)
                .ConfigureAwait(true);

            // A result is applied only when it is both Ok and carries a value. Anything else is
            // either a closed period or an error.
            if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is not null)
            {
                ApplySnapshot(result.Value);
                // The status shows the server's event type, or "OK" when the server sends none.
                StatusMessage = $"Cálculo {result.Value.EventType ?? "OK"} — {PeriodoTexto}.";
                _toast?.Show(ToastSeverity.Info, "Pre-liquidación calculada.");
                // El cálculo acaba de registrar su evento (trail "siempre se guarda") →
                // si el panel de historial está renderizado, se actualiza.
                await CargarHistorialInternoAsync().ConfigureAwait(true);
            }
            else if (EsPeriodoCerrado(result))
            {
                // Período CERRADO: se deshabilita Calcular hasta cambiar de período o de empresa.
                PeriodoCerrado = true;
                // Calcular stays disabled until OnPeriodoChanged or OnEmpresaSeleccionadaChanged
                // clears PeriodoCerrado.
                StatusMessage = "Período cerrado — no se puede recalcular.";
            }
            else
            {
                // Non-Ok results that are not a closed-period conflict, including conflicts
                // without that marker, are shown through SetError.
                SetError(HumanizePreliquidacionError.Map(result));
            }
        }
        finally
        {
            // The busy flag is lowered on success, on a closed period, on an error and on an
            // exception.
            IsCalculando = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanLeer))]
    public async Task RecargarAsync()
    {
        // Unlike CalcularAsync, this read does not raise IsCalculando, so other commands stay
        // enabled during it.
        if (EmpresaSeleccionada is null) return;
        ClearError();
        StatusMessage = "Cargando " + PeriodoTexto + "...";
        var result = await _api.ObtenerAsync(EmpresaSeleccionada.Id, PeriodoTexto, CancellationToken.None)
            .ConfigureAwait(true);

        if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is not null)
        {
            ApplySnapshot(result.Value);
            StatusMessage = $"Snapshot de {PeriodoTexto} (calculado {result.Value.CalculadaAt:yyyy-MM-dd HH:mm}).";
        }
        else if (result.Outcome == GarbebexApiOutcome.NotFound)
        {
            // NotFound means the period was never calculated. Applying null zeroes the figures and
            // empties the lists, so numbers from an earlier period are not shown for this one.
            ApplySnapshot(null);
            StatusMessage = "Todavía no se calculó " + PeriodoTexto + ". Clickeá Calcular.";
        }
        else
        {
            SetError(HumanizePreliquidacionError.Map(result));
        }
    }

    [RelayCommand(CanExecute = nameof(CanLeer))]
    public async Task GuardarRegimenAsync()
    {
        if (EmpresaSeleccionada is null) return;
        ClearError();
        // A blank selection is reported as GENERAL in the status and toast messages.
        var elegido = string.IsNullOrWhiteSpace(RegimenTributarioSeleccionado)
            ? "GENERAL" : RegimenTributarioSeleccionado!;
        StatusMessage = "Guardando régimen " + elegido + "...";
        var result = await _garbebex.SetEmpresaRegimenAsync(
            EmpresaSeleccionada.Id, RegimenTributarioSeleccionado, CancellationToken.None).ConfigureAwait(true);
        if (result.Outcome == GarbebexApiOutcome.Ok)
        {
            // The toast is shown before the recalculation, which then reports its own status or
            // error.
            _toast?.Show(ToastSeverity.Info, "Régimen actualizado a " + elegido + ". Recalculando...");
            // Recalcular el período visible para que el IGV refleje el régimen al toque.
            if (CanCalcular()) await CalcularAsync().ConfigureAwait(true);
            else StatusMessage = "Régimen actualizado a " + elegido + ". Calculá el período para ver el efecto.";
        }
        else
        {
            SetError(HumanizePreliquidacionError.Map(result));
        }
    }

    [RelayCommand(CanExecute = nameof(CanLeer))]
    public async Task GuardarClasificacionAsync()
    {
        if (EmpresaSeleccionada is null) return;
        ClearError();
        // The sentinel becomes null, so the server receives no rubro; any other option is sent as
        // shown.
        var rubro = RubroSeleccionado == SinEspecificar ? null : RubroSeleccionado;
        var region = RegionSeleccionada;
        StatusMessage = "Guardando clasificación fiscal...";
        var result = await _garbebex.SetEmpresaClasificacionAsync(
            EmpresaSeleccionada.Id, rubro, region, CancellationToken.None).ConfigureAwait(true);
        if (result.Outcome == GarbebexApiOutcome.Ok)
        {
            _toast?.Show(ToastSeverity.Info, $"Clasificación actualizada (rubro {rubro ?? "—"}, región {region}). Recalculando...");
            // With no calculation allowed (busy or closed period), only the status message tells
            // the user to calculate later.
            if (CanCalcular()) await CalcularAsync().ConfigureAwait(true);
            else StatusMessage = "Clasificación actualizada. Calculá el período para ver el efecto.";
        }
        else
        {
            SetError(HumanizePreliquidacionError.Map(result));
        }
    }

    [RelayCommand(CanExecute = nameof(CanLeer))]
    public async Task LoadComprasAsync()
    {
        if (EmpresaSeleccionada is null) return;
        ClearError();
        // The invariant culture fixes the digits regardless of the machine's locale; month 11 of
        // 2024 gives "202411".
        var periodo = Periodo.ToString("yyyyMM", CultureInfo.InvariantCulture);
        StatusMessage = "Cargando compras del período " + periodo + "...";
        var result = await _garbebex.ListSireAsync(
            EmpresaSeleccionada.Id, periodo, "RCE", CancellationToken.None).ConfigureAwait(true);
        if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is not null)
        {
            // A record with no Id maps to Guid.Empty, and both exclusion flags start from the same
            // server value. GuardarExclusionesAsync later skips rows that have an empty Id.
            Compras = new ObservableCollection<CompraExclusionRow>(
                result.Value.Select(r => new CompraExclusionRow
                {
                    Id = r.Id ?? Guid.Empty,
                    Numero = r.NumeroComprobante,
                    RucEmisor = r.RucEmisor,
                    RazonSocialEmisor = r.RazonSocialEmisor,
                    Igv = r.Igv,
                    ExcluidoOriginal = r.ExcluidoCredito,
                    Excluido = r.ExcluidoCredito
                }));
            ComprasVisible = true;
            // The count shown is that of the rows just built from the server's list.
            StatusMessage = $"{Compras.Count} compras cargadas. Marcá las de gasto personal y guardá.";
        }
        else
        {
            SetError(HumanizePreliquidacionError.Map(result));
        }
    }

    [RelayCommand(CanExecute = nameof(CanLeer))]
    public async Task GuardarExclusionesAsync()
    {
        if (EmpresaSeleccionada is null) return;
        ClearError();
        // Only rows flagged as changed and backed by a real Id are sent.
        var cambiadas = Compras.Where(c => c.Cambio && c.Id != Guid.Empty).ToList();
        // Nothing changed, so the method returns without a recalculation or a reload.
        if (cambiadas.Count == 0)
        {
            StatusMessage = "No hay cambios de exclusión para guardar.";
            return;
        }

        StatusMessage = $"Guardando {cambiadas.Count} exclusiones...";
        // Rows are patched one at a time. The first failure reports its error and returns, which
        // skips the recalculation and the reload. Rows patched before it stay saved on the server.
        foreach (var compra in cambiadas)
        {
            // The exclusion is sent as the literal string "true" or "false" for the
            // excluido_credito field.
            var r = await _garbebex.PatchSireRecordAsync(
                EmpresaSeleccionada.Id, compra.Id, "excluido_credito",
                compra.Excluido ? "true" : "false", CancellationToken.None).ConfigureAwait(true);
            if (r.Outcome != GarbebexApiOutcome.Ok)
            {
                SetError(HumanizePreliquidacionError.Map(r));
                return;
            }
        }

        _toast?.Show(ToastSeverity.Info, $"{cambiadas.Count} exclusiones guardadas. Recalculando...");
        // The recalculation is skipped when Calcular is not allowed, but the rows are reloaded
        // either way.
        if (CanCalcular()) await CalcularAsync().ConfigureAwait(true);
        // Refrescar las filas para que el checkbox quede consistente con lo guardado.
        await LoadComprasAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanLeer))]
    public async Task VerHistorialAsync()
    {
        // The panel is shown even if loading fails; the earlier event list then stays in place.
        await CargarHistorialInternoAsync().ConfigureAwait(true);
        HistorialVisible = true;
    }

    /// <summary>
    /// Shared by VerHistorialAsync and by a successful calculation. Any non-Ok result is ignored,
    /// with no error or status change.
    /// </summary>
    private async Task CargarHistorialInternoAsync()
    {
        if (EmpresaSeleccionada is null) return;
        var result = await _api.ObtenerEventosAsync(
            EmpresaSeleccionada.Id, PeriodoTexto, CancellationToken.None).ConfigureAwait(true);
        if (result.Outcome == GarbebexApiOutcome.Ok && result.Value is not null)
        {
            Eventos = new ObservableCollection<PreliquidacionEventDto>(result.Value.Events);
        }
    }

    // -----------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------

    private void ApplySnapshot(PreliquidacionDto? snapshot)
    {
        // Null stands for "no snapshot": amounts become 0, the label becomes "—", and every list
        // becomes empty. The order matters, because SinDatosSire reads Observaciones, which must
        // already hold the new list.
        Snapshot = snapshot;
        IgvCompras = snapshot?.IgvCompras ?? 0m;
        IgvVentas = snapshot?.IgvVentas ?? 0m;
        CreditoFiscal = snapshot?.CreditoFiscal ?? 0m;
        IgvAPagar = snapshot?.IgvAPagar ?? 0m;
        RentaPagoACuenta = snapshot?.RentaPagoACuenta ?? 0m;
        RegimenLabel = snapshot?.RegimenLabel ?? "—";
        RulesVersion = snapshot?.RulesVersion;
        // Assigning a new collection runs OnObservacionesChanged, which refreshes the problem and
        // info views.
        Observaciones = new ObservableCollection<ObservacionDto>(snapshot?.Observaciones ?? new());
        var conceptos = snapshot?.ComparacionSunat?.Conceptos ?? new List<ComparacionConceptoDto>();
        ComparacionConceptos = new ObservableCollection<ComparacionConceptoDto>(conceptos);
        TieneComparacionSunat = conceptos.Count > 0;
        SinDatosSire = Observaciones.Any(o => o.Codigo == "SIN_DATOS_SIRE");
        // The comparison is ordinal, so a source that differs only in letter case does not turn
        // the band on.
        DatosDesdeCache = string.Equals(snapshot?.Fuente, "XML_CACHE", StringComparison.Ordinal);
    }

    /// <summary>
    /// The status line repeats the error so the message stays visible after the toast disappears.
    /// </summary>
    private void SetError(string message)
    {
        HasError = true;
        ErrorMessage = message;
        StatusMessage = message;
        _toast?.Show(ToastSeverity.Error, message);
    }

    /// <summary>
    /// The status text is left alone here; each caller sets its own progress message right after.
    /// </summary>
    private void ClearError()
    {
        HasError = false;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// A closed period requires both a Conflict outcome and an error text that contains
    /// "periodo_cerrado". A Conflict whose text is "other" or null gives false.
    /// </summary>
    private static bool EsPeriodoCerrado<T>(GarbebexApiResult<T> result) =>
        result.Outcome == GarbebexApiOutcome.Conflict
        && (result.ErrorMessage?.Contains("periodo_cerrado", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Calcular needs a company, no calculation in progress, and a period not marked closed.
    /// </summary>
    private bool CanCalcular() => EmpresaSeleccionada is not null && !IsCalculando && !PeriodoCerrado;
    /// <summary>
    /// Reading and saving only need a company and no calculation in progress; a closed period does
    /// not block them.
    /// </summary>
    private bool CanLeer() => EmpresaSeleccionada is not null && !IsCalculando;
}
