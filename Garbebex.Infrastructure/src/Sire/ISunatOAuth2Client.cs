namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Abstracción para intercambiar <c>(ruc + usuario_sol + clave_sol + client_id + client_secret)</c>
/// por un Bearer Token SUNAT.
///
/// <para>Spec: <c>docs/specs/rce-download.md §12.3 (RF-D010)</c> and §17.1.</para>
/// </summary>
public interface ISunatOAuth2Client
{
    /// <summary>
    /// The client secret and SOL password are passed in on every call, and the client id is a Guid
    /// rather than a string.
    /// </summary>
    Task<SireToken> GetTokenAsync(
        string ruc,
        string usuarioSol,
        string claveSol,
        Guid clientId,
        string clientSecret,
        CancellationToken cancellationToken);
}
