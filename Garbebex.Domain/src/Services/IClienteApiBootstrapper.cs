namespace Garbebex.Domain.Services;

/// <summary>
/// Aprovisiona credenciales SOL de un RUC y dispara el sync inicial CCE asincrono.
/// Implementacion HTTP contra el backend vive en Garbebex.Infrastructure.Services.ClienteApiBootstrapper.
/// </summary>
public interface IClienteApiBootstrapper
{
    /// <summary>
    /// Returns once provisioning is requested. The initial CCE sync is triggered asynchronously and
    /// may still be running.
    /// </summary>
    Task<ClienteApiBootstrapResult> ProvisionAsync(
        string ruc,
        string usuarioSol,
        string claveSol,
        CancellationToken cancellationToken);
}
