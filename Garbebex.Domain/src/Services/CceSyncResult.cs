namespace Garbebex.Domain.Services;

/// <summary>
/// Resultado del envelope reducido que emite <c>login_and_post.py
/// --emit-envelope</c> tras descargar XMLs vía los endpoints REST de CCE
/// (SETUP Sección 7.3). Mismo contrato que <c>login_cce.py</c>: el stdout es
/// exactamente una línea JSON, los eventos de progreso (<c>[login-progress]</c>)
/// y diagnósticos viajan por stderr.
/// </summary>
public sealed record CceSyncResult(
    CceLoginExitCode ExitCode,
    int              ComprobantesTotal,
    int              XmlDescargados,
    string?          StagingDir,
    string           StderrLog);
