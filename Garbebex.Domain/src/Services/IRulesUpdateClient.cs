namespace Garbebex.Domain.Services;

/// <summary>
/// Cliente HTTP a la API backend (AI-3) que el agente usa para consultar el
/// manifest de releases y descargar el ZIP de reglas firmado. Lee su endpoint de
/// configuración (jamás hardcoded); el descubrimiento por smart-discovery es Slice B.
/// </summary>
public interface IRulesUpdateClient
{
    /// <summary>Consulta <c>GET /api/rules/manifest</c> (payload canonical firmado Ed25519).</summary>
    Task<RulesReleaseManifest?> GetManifestAsync(CancellationToken ct);

    /// <summary>Descarga los bytes del ZIP de reglas desde la URL firmada del release.</summary>
    Task<byte[]> DownloadRulesZipAsync(string zipUrl, CancellationToken ct);
}
