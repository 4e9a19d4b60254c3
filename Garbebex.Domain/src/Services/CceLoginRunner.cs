namespace Garbebex.Domain.Services;

/// <summary>
/// Exit codes del CLI de login CCE: 0 = OK, 1 = args faltantes, 2 = clave SOL inválida,
/// 3 = captcha tras 3 intentos, 4 = MFA tras 3 intentos, 5 = data update requerido, 9 = otro error.
/// </summary>
public enum CceLoginExitCode
{
    /// <summary>
    /// The numeric values are the subprocess exit codes. Changing one breaks the mapping from the
    /// CLI's exit status.
    /// </summary>
    OK = 0,
    ArgsMissing = 1,
    InvalidClaveSol = 2,
    Captcha = 3,
    MFA = 4,
    DataUpdateRequired = 5,
    /// <summary>
    /// Any exit status not listed maps here.
    /// </summary>
    Other = 9
}

/// <summary>
/// Abstracción del subprocess CLI de login CCE (<c>apps/cce-login-cli/</c>) — este CS lo invoca vía
/// <c>IProcessRunner</c>.
/// </summary>
public interface ICceLoginRunner
{
    /// <summary>
    /// The timeout bounds the whole subprocess run, separately from ct.
    /// </summary>
    Task<CceLoginResult> RunAsync(
        string ruc,
        string usuarioSol,
        string claveSol,
        TimeSpan timeout,
        CancellationToken ct);
}
