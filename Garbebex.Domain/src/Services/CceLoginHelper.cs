namespace Garbebex.Domain.Services;

/// <summary>
/// Envelope del JSON final del helper Python <c>cce_login_helper.py</c>. Los
/// campos <c>log</c> y <c>f5_fragments</c> se omiten en esta versión porque el
/// runner los descarta (stderr basta para la UX y los fragmentos sólo son
/// logueados).
/// </summary>
public sealed record CceLoginResult(
    CceLoginExitCode             ExitCode,
    CceSessionResult?            Session,
    string                       StderrLog);

/// <summary>
/// Snapshot de la sesión CCE autenticada. Lo consume <c>SyncAgregadosCce</c>
/// como input y se persiste en <c>cce_session</c> para que ohSync (Go) lo
/// levante cuando tenga que descargar XML.
/// </summary>
public sealed record CceSessionResult(
    string                       JwtToken,
    long                         JwtExp,
    IReadOnlyList<string>        JwtAudience,
    IReadOnlyList<SessionCookie> F5Cookies,
    string                       UserAgent,
    string                       ModuleUrl);

/// <summary>Cookie de F5 BIG-IP / Cloudflare relevante al portal CCE.</summary>
public sealed record SessionCookie(
    string  Name,
    string  Value,
    string? Domain = null,
    string? Path   = null);
