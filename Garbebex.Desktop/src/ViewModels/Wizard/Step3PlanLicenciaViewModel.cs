/*
 * Requests a license for the free tier, optionally with an activation code, and moves the wizard
 * on when the returned status is "active" or "bypass". A CaptchaRequired outcome with error code
 * "worker_unreachable" is a soft success: it raises a fallback flag, shows an informational
 * message and still completes the step. Other failures set ErrorMessage through MapIssueError.
 * Submit is enabled only while no request is running and the tier is exactly "FREE".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Wizard;

public sealed partial class Step3PlanLicenciaViewModel : ObservableObject
{
    private readonly IGarbebexApiClient _api;
    private readonly Action? _onStepCompleted;

    /// <summary>
    /// Only the exact, case-sensitive value "FREE" enables submit. A change here re-checks the
    /// command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _selectedTier = "FREE";

    /// <summary>
    /// Not tied to CanSubmit, so editing it never toggles the button.
    /// </summary>
    [ObservableProperty]
    private string _activationCode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isSubmitting;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Becomes true only on the worker_unreachable path and is reset at the start of each submit.
    /// </summary>
    [ObservableProperty]
    private bool _isWorkerUnreachableFallback;

    public Step3PlanLicenciaViewModel(IGarbebexApiClient api, Action? onStepCompleted = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _onStepCompleted = onStepCompleted;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync(CancellationToken ct)
    {
        ErrorMessage = string.Empty;
        // Both are reset so that a stale message or flag from an earlier attempt does not linger.
        IsWorkerUnreachableFallback = false;
        IsSubmitting = true;
        try
        {
            // A blank or whitespace-only code is sent as null. For example, "  ABC " is sent as
            // "ABC".
            var trimmedCode = string.IsNullOrWhiteSpace(ActivationCode) ? null : ActivationCode.Trim();
            var result = await _api.RequestLicenseIssueAsync(new LicenseIssueRequestDto(trimmedCode), ct).ConfigureAwait(true);

            // Fallback worker_unreachable: se detecta por la combinación CaptchaRequired + error_code 'worker_unreachable'.
            if (result.Outcome == GarbebexApiOutcome.CaptchaRequired
                && result.ErrorCode == "worker_unreachable")
            {
                IsWorkerUnreachableFallback = true;
                // Here ErrorMessage carries a notice, not a failure, because the step still
                // completes on the next line.
                ErrorMessage = "Garbebex Central no respondió. Podés continuar — la licencia se emite en background.";
                _onStepCompleted?.Invoke();
                return;
            }

            // An Ok result with a null Value also lands here. MapIssueError then uses its default
            // arm: the server's ErrorMessage, or else the generic text.
            if (result.Outcome != GarbebexApiOutcome.Ok || result.Value is null)
            {
                ErrorMessage = MapIssueError(result);
                return;
            }

            // The comparison ignores case, so "ACTIVE" passes. A null status fails the check, and
            // the message shows "null".
            var status = result.Value.Status?.ToLowerInvariant();
            if (status is "active" or "bypass")
            {
                _onStepCompleted?.Invoke();
            }
            else
            {
                ErrorMessage = $"Estado de licencia inesperado: {result.Value.Status ?? "null"}.";
            }
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private bool CanSubmit() => !IsSubmitting && SelectedTier == "FREE";

    /// <summary>
    /// Each guarded arm comes before its plain arm. NetworkError with "timeout" asks for a retry,
    /// while any other NetworkError suggests checking the server. BadRequest with any code other
    /// than "invalid_activation_code" goes to the default arm.
    /// </summary>
    private static string MapIssueError(GarbebexApiResult<LicensingStatusDto> r) => r.Outcome switch
    {
        GarbebexApiOutcome.BadRequest when r.ErrorCode == "invalid_activation_code"
            => "El código de activación no es válido.",
        GarbebexApiOutcome.Forbidden => "Solo el OWNER puede activar la licencia.",
        GarbebexApiOutcome.Unauthorized => "Tu sesión expiró. Cerrá el wizard y volvé a entrar.",
        GarbebexApiOutcome.NetworkError when r.ErrorCode == "timeout"
            => "El servidor no respondió a tiempo. Reintentá.",
        GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local. Verificá que esté encendido.",
        GarbebexApiOutcome.ServerError => "El servidor tuvo un error interno al emitir la licencia.",
        _ => r.ErrorMessage ?? "Error inesperado al activar la licencia.",
    };
}
