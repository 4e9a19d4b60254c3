/*
 * Sets up the vault in two server calls: it initializes the vault with an owner secret and a
 * recovery passphrase, then unlocks the session with that same passphrase. A Conflict result with
 * error code "already_initialized" counts as a successful init, so a repeated attempt still goes
 * on to unlock. Submit stays disabled until CanSubmit passes, and each edit to a text field
 * re-checks it. On failure, a mapping method sets ErrorMessage and the entered values are kept. On
 * success, the fields are cleared and the completion callback runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Wizard;

public sealed partial class Step2VaultInitViewModel : ObservableObject
{
    private readonly IGarbebexApiClient _api;
    /// <summary>
    /// Runs only after both init and unlock return Ok. When null, the step finishes without telling
    /// anyone.
    /// </summary>
    private readonly Action? _onStepCompleted;

    /// <summary>
    /// Each of the three text fields re-queries SubmitCommand's CanExecute when it changes, so the
    /// button follows CanSubmit as the user types.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _ownerSecret = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _recoveryPassphrase = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _recoveryPassphraseConfirm = string.Empty;

    [ObservableProperty]
    private bool _isSubmitting;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public Step2VaultInitViewModel(IGarbebexApiClient api, Action? onStepCompleted = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _onStepCompleted = onStepCompleted;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync(CancellationToken ct)
    {
        // Clears the previous attempt's error before a new try.
        ErrorMessage = string.Empty;
        IsSubmitting = true;
        try
        {
            // SIEMPRE desbloqueamos la sesión con la passphrase recién creada.
            var initResult = await _api
                .VaultInitAsync(new VaultInitRequestDto(OwnerSecret, RecoveryPassphrase), ct)
                .ConfigureAwait(true);

            // A Conflict with "already_initialized" falls through to unlock. A Conflict with any
            // other code, or any other non-Ok outcome, ends the attempt here.
            if (initResult.Outcome != GarbebexApiOutcome.Ok
                && !(initResult.Outcome == GarbebexApiOutcome.Conflict && initResult.ErrorCode == "already_initialized"))
            {
                ErrorMessage = MapInitError(initResult);
                return;
            }

            // The unlock uses RecoveryPassphrase, not OwnerSecret.
            var unlockResult = await _api
                .VaultUnlockPassphraseAsync(new VaultUnlockPassphraseRequestDto(RecoveryPassphrase), ct)
                .ConfigureAwait(true);
            if (unlockResult.Outcome != GarbebexApiOutcome.Ok)
            {
                ErrorMessage = MapUnlockError(unlockResult);
                return;
            }

            // The secrets are blanked only after full success, so a failed attempt can be retried
            // without retyping. Blank fields also make CanSubmit false.
            OwnerSecret = string.Empty;
            RecoveryPassphrase = string.Empty;
            RecoveryPassphraseConfirm = string.Empty;

            _onStepCompleted?.Invoke();
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions such as a cancelled
            // token.
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// A 16-character owner secret with a different, matching 16-character passphrase enables
    /// submit. A 15-character value, a mismatched confirmation, or a passphrase equal to the secret
    /// disables it.
    /// </summary>
    private bool CanSubmit() =>
        !IsSubmitting
        && OwnerSecret.Length >= 16
        && RecoveryPassphrase.Length >= 16
        && RecoveryPassphrase == RecoveryPassphraseConfirm
        && RecoveryPassphrase != OwnerSecret;

    /// <summary>
    /// Outcomes that are not listed fall back to the server's ErrorMessage, then to a generic text.
    /// </summary>
    private static string MapInitError<T>(GarbebexApiResult<T> r) => r.Outcome switch
    {
        GarbebexApiOutcome.Unauthorized => "Tu sesión expiró. Cerrá el wizard y volvé a entrar.",
        GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local.",
        GarbebexApiOutcome.ServerError => "El vault no se pudo inicializar. Mirá los logs en C:\\ProgramData\\Garbebex\\logs.",
        _ => r.ErrorMessage ?? "Error inesperado al inicializar el vault.",
    };

    /// <summary>
    /// The guarded Unauthorized arm must come before the plain one, so "incorrect_passphrase" gets
    /// the retry message and every other Unauthorized reads as an expired session.
    /// </summary>
    private static string MapUnlockError(GarbebexApiResult<Unit> r) => r.Outcome switch
    {
        GarbebexApiOutcome.BadRequest => "La passphrase no es válida. Reintentá.",
        GarbebexApiOutcome.Unauthorized when r.ErrorCode == "incorrect_passphrase" => "La passphrase no es válida. Reintentá.",
        GarbebexApiOutcome.Unauthorized => "Tu sesión expiró.",
        GarbebexApiOutcome.NetworkError => "Conexión perdida al desbloquear.",
        _ => r.ErrorMessage ?? "Error inesperado al desbloquear el vault.",
    };
}
