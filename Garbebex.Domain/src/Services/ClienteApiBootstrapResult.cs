namespace Garbebex.Domain.Services;

/// <summary>
/// Resultado estructurado de <c>garbebex-tools/agregados/bootstrap_cliente_api.py</c>.
/// El secret se devuelve en plain text exactamente una vez — el helper lo
/// persiste con DPAPI en disco y a partir de ahí sólo viaja el thumbprint.
/// </summary>
public sealed record ClienteApiBootstrapResult(
    Guid   ClientId,
    string ClientSecret,
    bool   IsNewApp,
    string AppName);
