/*
 * Drives a three-step form that registers a company by its RUC through the injected API client.
 * VerifyRucAsync asks the server to look up the RUC. It sets either RucVerified, or
 * RucCaptchaManual when SUNAT cannot answer and the user must type the razón social. CanSave needs
 * one of those two flags plus non-blank fields. SaveAsync then creates the company, stores its SOL
 * credentials and bootstraps SUNAT API credentials, in that order. It stops at the first failure
 * and shows a mapped Spanish message in SaveError.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels;

/// <summary>
/// Form for adding an empresa within an existing client (OWNER only).
/// Step 1: validate RUC (auto-verify via SUNAT).
/// Step 2: enter SOL credentials.
/// Step 3: save empresa and SOL credentials, then bootstrap SUNAT API credentials.
/// </summary>
public sealed partial class EmpresaAddViewModel : ObservableObject
{
    private readonly IGarbebexApiClient _api;
    /// <summary>
    /// Optional callback that receives the new company id once all three save steps succeed; a null
    /// value is allowed and simply skipped.
    /// </summary>
    private readonly Action<Guid>? _onEmpresaCreated;

    public Action<Guid>? OnEmpresaCreated => _onEmpresaCreated;

    /// <summary>
    /// Editing the RUC re-evaluates both commands, and OnRucChanged clears RucVerified, so a
    /// changed RUC must be checked again before saving by that route.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyRucCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _ruc = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _razonSocial = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _usuarioSol = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _claveSol = string.Empty;

    /// <summary>
    /// True only while VerifyRucAsync is running; CanVerifyRuc reads it to refuse a second lookup.
    /// </summary>
    [ObservableProperty] private bool _isVerifyingRuc;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _rucVerified;
    /// <summary>
    /// Second gate for saving: set when SUNAT asked for a captcha, could not be reached or the
    /// server is unreachable, meaning the razón social is entered by hand and verification stays
    /// pending.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _rucCaptchaManual;
    [ObservableProperty] private string _rucStatus = string.Empty;
    [ObservableProperty] private bool _isSaving;
    /// <summary>
    /// Empty means no error; SaveAsync clears it at the start of every attempt.
    /// </summary>
    [ObservableProperty] private string _saveError = string.Empty;
    /// <summary>
    /// Becomes true only after creation, SOL storage and bootstrap have all returned Ok.
    /// </summary>
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isBootstrappingClienteApi;

    public EmpresaAddViewModel(
        IGarbebexApiClient api,
        Action<Guid>? onEmpresaCreated = null)
    {
        // A null client throws ArgumentNullException at once; the callback may be null.
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
        _onEmpresaCreated = onEmpresaCreated;
    }

    /// <summary>An edited RUC is no longer the verified one.</summary>
    partial void OnRucChanged(string value) => RucVerified = false;

    [RelayCommand(CanExecute = nameof(CanVerifyRuc))]
    public async Task VerifyRucAsync(CancellationToken ct)
    {
        // Both gate flags are reset before the call, so a lookup that ends in NotFound,
        // BadRequest, Unauthorized or the default arm leaves Save disabled.
        IsVerifyingRuc = true;
        RucVerified = false;
        RucCaptchaManual = false;
        RucStatus = "Consultando SUNAT…";

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters below
            // raise change notifications there rather than on a pool thread.
            var result = await _api.VerifyRucAsync(Ruc.Trim(), ct).ConfigureAwait(true);
            switch (result.Outcome)
            {
                // The null guard matters: an Ok outcome with a null Value does not match this arm
                // and falls to the default error message.
                case GarbebexApiOutcome.Ok when result.Value is not null:
                    // If the server returns no razón social, the field becomes empty and CanSave
                    // stays false even though the RUC is verified.
                    RazonSocial = result.Value.RazonSocial ?? string.Empty;
                    RucVerified = true;
                    RucStatus = result.Value.FromCache
                        ? $"Verificado (cache): {result.Value.Estado}"
                        : $"Verificado: {result.Value.Estado}";
                    break;

                // These fallback arms set RucCaptchaManual so the user can still save with a
                // hand-typed razón social.
                case GarbebexApiOutcome.CaptchaRequired:
                    RucCaptchaManual = true;
                    RucStatus = "SUNAT pidió captcha. Ingresá razón social manualmente.";
                    break;

                case GarbebexApiOutcome.NotFound:
                    RucStatus = "Este RUC no existe en el padrón de SUNAT.";
                    break;

                case GarbebexApiOutcome.BadRequest:
                    RucStatus = "El RUC debe ser 11 dígitos numéricos.";
                    break;

                case GarbebexApiOutcome.Unauthorized:
                    RucStatus = "Tu sesión expiró. Volvé a iniciar sesión.";
                    break;

                case GarbebexApiOutcome.NetworkError:
                    RucStatus = "El servidor local todavía está arrancando. Podés cargar el RUC y la " +
                                "razón social a mano y guardar — la verificación queda pendiente.";
                    RucCaptchaManual = true;
                    break;

                case GarbebexApiOutcome.PortalChanged:
                case GarbebexApiOutcome.SunatUnavailable:
                    RucStatus = "SUNAT no responde. Podés cargar el RUC y la razón social a mano y " +
                                "guardar — la verificación queda pendiente.";
                    RucCaptchaManual = true;
                    break;

                // The message prefers ErrorMessage, then ErrorCode, and finally "desconocido" when
                // both are null.
                default:
                    RucStatus = $"Error: {result.ErrorMessage ?? result.ErrorCode ?? "desconocido"}";
                    break;
            }
        }
        finally
        {
            // Runs even when the call throws, for example on cancellation, so the busy flag never
            // stays stuck on.
            IsVerifyingRuc = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync(CancellationToken ct)
    {
        // Each step below runs only if the previous one returned Ok; any failure sets SaveError
        // and returns, leaving ClaveSol filled so the user can resubmit.
        SaveError = string.Empty;
        IsSaving = true;

        try
        {
            // Step 1: create empresa
            // RucVerified/RucCaptchaManual are already in CanSave; no need to re-check here.
            var createResult = await _api.CreateEmpresaAsync(
                new EmpresaCreateRequestDto(
                    Ruc.Trim(),
                    RazonSocial.Trim(),
                    RegimenTributario: null),
                ct).ConfigureAwait(true);

            // A missing Value is treated as a failure as well, because its Id is needed for the
            // next two steps.
            if (createResult.Outcome != GarbebexApiOutcome.Ok || createResult.Value is null)
            {
                SaveError = MapCreateError(createResult);
                return;
            }

            // This id is passed to StoreSolAsync, to BootstrapClienteApiAsync and finally to the
            // callback.
            var empresaId = createResult.Value.Id;

            // Step 2: store Clave SOL
            var solResult = await _api.StoreSolAsync(
                empresaId,
                new StoreSolCredentialRequestDto(UsuarioSol.Trim(), ClaveSol),
                ct).ConfigureAwait(true);

            // The result carries Unit, so only the outcome is checked.
            if (solResult.Outcome != GarbebexApiOutcome.Ok)
            {
                SaveError = MapStoreSolError(solResult);
                return;
            }

            // Step 3: bootstrap SUNAT API credentials
            IsBootstrappingClienteApi = true;
            try
            {
                var bootstrapResult = await _api.BootstrapClienteApiAsync(empresaId, ct).ConfigureAwait(true);
                if (bootstrapResult.Outcome != GarbebexApiOutcome.Ok)
                {
                    SaveError = MapBootstrapError(bootstrapResult);
                    return;
                }
            }
            finally
            {
                // This inner finally clears the bootstrap flag on success, early return or
                // exception, before the outer finally clears IsSaving.
                IsBootstrappingClienteApi = false;
            }

            // Clear secret before leaving
            ClaveSol = string.Empty;
            // Clearing ClaveSol just above also makes CanSave false, because ClaveSol notifies
            // SaveCommand, so a finished form cannot be submitted again. IsDone is set before the
            // callback runs.
            IsDone = true;
            _onEmpresaCreated?.Invoke(empresaId);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Example: " 20123456789 " trims to 11 digits and passes; "2012345678A" fails the digit check.
    /// </summary>
    private bool CanVerifyRuc() => !IsVerifyingRuc
        && Ruc.Trim().Length == 11
        && Ruc.Trim().All(char.IsDigit);

    /// <summary>
    /// The RUC is checked for trimmed length 11. Saving also requires either a verified lookup or
    /// the manual fallback, and a non-blank razón social, SOL user and SOL password.
    /// </summary>
    private bool CanSave() => !IsSaving
        && !string.IsNullOrWhiteSpace(Ruc)
        && Ruc.Trim().Length == 11
        && (RucVerified || RucCaptchaManual)
        && !string.IsNullOrWhiteSpace(RazonSocial)
        && !string.IsNullOrWhiteSpace(UsuarioSol)
        && !string.IsNullOrWhiteSpace(ClaveSol);

    /// <summary>
    /// Coded arms match only when both the outcome and the ErrorCode agree. For example, a Conflict
    /// with a code other than "duplicate_ruc" falls to the last arm and shows the server's
    /// ErrorMessage.
    /// </summary>
    private static string MapCreateError(GarbebexApiResult<EmpresaCreateResponseDto> r)
        => r.Outcome switch
        {
            GarbebexApiOutcome.Conflict when r.ErrorCode == "duplicate_ruc" => "Este RUC ya está registrado en el estudio.",
            GarbebexApiOutcome.BadRequest when r.ErrorCode == "invalid_ruc" => "El RUC no es válido. Verificá los 11 dígitos.",
            GarbebexApiOutcome.Forbidden => "Solo el OWNER puede agregar empresas.",
            GarbebexApiOutcome.Unauthorized => "Tu sesión expiró. Volvé a iniciar sesión.",
            GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local. Verificá que esté encendido.",
            _ => r.ErrorMessage ?? "Error inesperado al crear la empresa.",
        };

    /// <summary>
    /// NotFound here comes after the company was created, so the message asks for a retry instead
    /// of reporting a bad RUC.
    /// </summary>
    private static string MapStoreSolError(GarbebexApiResult<Unit> r)
        => r.Outcome switch
        {
            GarbebexApiOutcome.Conflict when r.ErrorCode == "vault_locked" => "Desbloqueá el vault primero para guardar la clave SOL.",
            GarbebexApiOutcome.NotFound when r.ErrorCode == "empresa_not_found" => "La empresa fue creada pero no se encuentra al guardar la clave. Reintentá.",
            GarbebexApiOutcome.Unauthorized => "Tu sesión expiró.",
            GarbebexApiOutcome.NetworkError => "Conexión perdida al guardar la clave. Reintentá.",
            _ => r.ErrorMessage ?? "Error inesperado al guardar la Clave SOL.",
        };

    /// <summary>
    /// Arms are tried top-down and the first match wins, so the "bootstrap_infra" arm must stay
    /// above the general SunatUnavailable arm, or its message would never be chosen.
    /// </summary>
    private static string MapBootstrapError(GarbebexApiResult<BootstrapClienteApiResponseDto> r)
        => r.Outcome switch
        {
            GarbebexApiOutcome.BadRequest when r.ErrorCode == "invalid_clave_sol"
                => "SUNAT rechazó la clave SOL. Verificá usuario + clave y volvé a crear la empresa.",
            GarbebexApiOutcome.Conflict when r.ErrorCode == "vault_locked"
                => "Vault se bloqueó durante el alta. Desbloqueá y reintentá.",
            GarbebexApiOutcome.Conflict when r.ErrorCode == "sol_credential_not_found"
                => "La clave SOL no se persistió correctamente. Reintentá el alta.",
            GarbebexApiOutcome.PortalChanged
                => "El Portal SOL de SUNAT cambió de UI y el scraper no pudo conectar. Avisá al equipo de Garbebex.",
            GarbebexApiOutcome.SunatUnavailable when r.ErrorCode == "bootstrap_infra"
                => "Falla de infraestructura al generar credenciales API SUNAT (red/captcha). Reintentá en unos minutos.",
            GarbebexApiOutcome.SunatUnavailable
                => "SUNAT no responde durante el bootstrap. Reintentá en unos segundos.",
            GarbebexApiOutcome.Unauthorized => "Tu sesión expiró durante el bootstrap.",
            GarbebexApiOutcome.NetworkError => "Conexión perdida con el servidor local durante el bootstrap.",
            _ => r.ErrorMessage ?? "Error generando credenciales API SUNAT.",
        };
}
