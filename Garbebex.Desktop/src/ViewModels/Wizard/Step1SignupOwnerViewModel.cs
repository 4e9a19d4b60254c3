/*
 * Collects the owner's signup fields, checks them locally and enables the submit command only when
 * every check passes. Submitting sends a signup request and then a login with the same
 * credentials. An owner_already_exists conflict is treated as acceptable, so a repeated attempt
 * still reaches the login. A valid JWT is saved to the session store, the password fields are
 * cleared, and the optional completion callback runs. Failures fill ErrorMessage and leave the
 * step open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Wizard;

// Paso 1 del wizard: el OWNER crea su usuario + nombre del estudio.
// Tras crear, auto-login + transición al siguiente step.
public sealed partial class Step1SignupOwnerViewModel : ObservableObject
{
    private readonly IGarbebexApiClient _api;
    private readonly ISessionStore _session;
    /// <summary>
    /// Null is allowed. In that case a successful submit saves the session but does not move the
    /// wizard on.
    /// </summary>
    private readonly Action? _onStepCompleted;

    public Step1SignupOwnerViewModel(
        IGarbebexApiClient api,
        ISessionStore session,
        Action? onStepCompleted = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _onStepCompleted = onStepCompleted;
    }

    /// <summary>
    /// Each input field re-runs CanSubmit when it changes, so the submit button follows what the
    /// user types.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _nombreEstudio = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _nombre = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _email = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyPropertyChangedFor(nameof(PasswordHasMinLength))]
    [NotifyPropertyChangedFor(nameof(PasswordHasUpper))]
    [NotifyPropertyChangedFor(nameof(PasswordHasLower))]
    [NotifyPropertyChangedFor(nameof(PasswordHasDigit))]
    [NotifyPropertyChangedFor(nameof(PasswordHasSymbol))]
    [NotifyPropertyChangedFor(nameof(PasswordAllRulesOk))]
    private string _password = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyPropertyChangedFor(nameof(PasswordsMatch))]
    private string _passwordConfirm = string.Empty;

    [ObservableProperty]
    private bool _isSubmitting;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Each of these properties evaluates the whole policy again on every read. The password
    /// notifications above make the checklist refresh on each keystroke.
    /// </summary>
    public bool PasswordHasMinLength => ClientPasswordPolicy.Evaluate(Password).HasMinLength;
    public bool PasswordHasUpper => ClientPasswordPolicy.Evaluate(Password).HasUpper;
    public bool PasswordHasLower => ClientPasswordPolicy.Evaluate(Password).HasLower;
    public bool PasswordHasDigit => ClientPasswordPolicy.Evaluate(Password).HasDigit;
    public bool PasswordHasSymbol => ClientPasswordPolicy.Evaluate(Password).HasSymbol;
    public bool PasswordAllRulesOk => ClientPasswordPolicy.Evaluate(Password).AllPassed;
    /// <summary>
    /// An empty password never counts as matching here, even when both fields are empty.
    /// </summary>
    public bool PasswordsMatch => !string.IsNullOrEmpty(Password) && Password == PasswordConfirm;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync(CancellationToken ct)
    {
        // Clears the error from any earlier attempt before the new one starts.
        ErrorMessage = string.Empty;
        IsSubmitting = true;
        try
        {
            // 1) Signup OWNER user. Si el OWNER ya existe (retry tras un crash a media sync),
            // ignoramos ese error y nos vamos al login: la única invariante que el wizard
            // necesita es un JWT válido para arrancar el sync.
            var signupResult = await _api
                .SignupOwnerAsync(new SignupOwnerRequestDto(
                    Email.Trim(), Password, Nombre.Trim(), NombreEstudio.Trim()), ct)
                .ConfigureAwait(true);

            // Both the Conflict outcome and the exact error code are required. A conflict with any
            // other code goes to MapSignupError.
            var ownerAlreadyExists = signupResult.Outcome == GarbebexApiOutcome.Conflict
                && signupResult.ErrorCode == "owner_already_exists";

            if (signupResult.Outcome != GarbebexApiOutcome.Ok && !ownerAlreadyExists)
            {
                ErrorMessage = MapSignupError(signupResult);
                return;
            }

            // 2) Auto-login para obtener el JWT (cubre tanto signup nuevo como retry tras crash).
            var loginResult = await _api.LoginAsync(
                new LoginRequestDto(Email.Trim(), Password, DeviceKind: "desktop"), ct)
                .ConfigureAwait(true);

            // A login that succeeds but returns a null value or an empty JWT counts as a failure,
            // because the session cannot be saved without a token.
            if (loginResult.Outcome != GarbebexApiOutcome.Ok || string.IsNullOrEmpty(loginResult.Value?.Jwt))
            {
                // The message depends on which path led here. After an existing-owner conflict, a
                // failed login points to credentials that do not match that owner.
                ErrorMessage = ownerAlreadyExists
                    ? "Ya existe un OWNER en este estudio pero el email/contraseña ingresados no coinciden. Verificalos."
                    : "Usuario creado pero el login falló. Reintentá desde la pantalla de login (próxima release).";
                return;
            }

            // The token is saved before the fields are cleared and before the callback runs, so
            // the next step already finds a session.
            _session.SaveJwt(loginResult.Value.Jwt);
            // Limpiar el password de la memoria cuanto antes.
            Password = string.Empty;
            // Clearing both fields makes CanSubmit false, which disables the command.
            PasswordConfirm = string.Empty;

            // Runs only on full success. Every error path returns before reaching this line.
            _onStepCompleted?.Invoke();
        }
        finally
        {
            // Reset in finally so that exceptions, cancellation and early returns all re-enable
            // the form.
            IsSubmitting = false;
        }
    }

    private bool CanSubmit() =>
        !IsSubmitting &&
        !string.IsNullOrWhiteSpace(NombreEstudio) &&
        !string.IsNullOrWhiteSpace(Nombre) &&
        IsLikelyEmail(Email) &&
        ClientPasswordPolicy.Evaluate(Password).AllPassed &&
        Password == PasswordConfirm;

    private static bool IsLikelyEmail(string s) =>
        !string.IsNullOrWhiteSpace(s) && s.Contains('@') && s.IndexOf('.', s.IndexOf('@')) > 0;

    // Mensajes user-facing a partir del outcome tipado y su ErrorCode; para outcomes
    // no contemplados se usa el mensaje del servidor o uno genérico local.
    private static string MapSignupError(GarbebexApiResult<SignupOwnerResponseDto> r) => r.Outcome switch
    {
        GarbebexApiOutcome.BadRequest when r.ErrorCode == "validation_failed"
            => r.ErrorMessage ?? "Los datos ingresados no son válidos. Revisá que la contraseña cumpla los 5 requisitos.",
        GarbebexApiOutcome.RateLimited => "Demasiados intentos de registro desde esta máquina. Esperá unos minutos antes de reintentar.",
        GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local. Verificá que esté encendido.",
        _ => r.ErrorMessage ?? "Error inesperado al crear el usuario.",
    };
}
