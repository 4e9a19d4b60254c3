namespace Garbebex.Auth.Enrollment;

/// <summary>
/// Obtiene el par de claves del dispositivo, creándolo si aún no existe.
/// </summary>
public interface IDeviceKeyProvider
{
    /// <summary>
    /// Returns the existing device key, or creates one on first call; the caller disposes it.
    /// </summary>
    Task<IDeviceKey> GetOrCreateAsync(CancellationToken cancellationToken);
}
