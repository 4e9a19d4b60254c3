namespace Garbebex.Auth.Licensing;

/// <summary>
/// Cliente contra los endpoints del servidor de licencias.
/// </summary>
public interface ILicensingClient
{
    /// <summary>
    /// Emisión inicial de la licencia para la máquina, autenticada con el JWT del owner.
    /// </summary>
    Task<LicenseJwt> IssueAsync(string machineId, string ownerJwt, CancellationToken cancellationToken);

    /// <summary>
    /// Alta del dispositivo con su device key.
    /// </summary>
    Task<LicenseJwt> EnrollAsync(
        string machineId,
        Garbebex.Auth.Enrollment.IDeviceKey deviceKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Renueva la licencia a partir del jwt vigente.
    /// </summary>
    Task<LicenseJwt> RenewAsync(string currentJwt, CancellationToken cancellationToken);

    /// <summary>
    /// Valida localmente el jwt, sin red.
    /// </summary>
    LicenseValidation ValidateLocally(string jwt);
}
