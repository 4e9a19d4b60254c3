using Garbebex.Auth.Licensing;
using Garbebex.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Enrollment;

/// <summary>
/// Intenta automáticamente la enrolada cuando se detecta que la licencia
/// local está ausente o inválida. Se ejecuta en el arranque del backend,
/// dentro de un <c>BackgroundService</c>, para no bloquear el boot.
///
/// Flujo:
///   1. Si ya hay licencia local válida → no-op.
///   2. Caso contrario, pedir a <see cref="IMachineIdProvider"/> el machine ID
///      y a <see cref="IDeviceKeyProvider"/> la llave del dispositivo, y enrolar
///      contra el gestor.
///   3. Persistir la licencia recibida en el <see cref="LicenseStorage"/>.
///
/// Si la enrolada falla (gestor caído, red sin salida, etc.),
/// NO se aborta el arranque — solo se loguea y se reintenta en el próximo boot.
/// </summary>
public sealed class MachineEnrollmentService : BackgroundService
{
    private readonly IMachineIdProvider _machineId;
    private readonly IDeviceKeyProvider _deviceKeyProvider;
    private readonly ILicensingClient _licensing;
    private readonly LicenseStorage _storage;
    private readonly ILogger<MachineEnrollmentService> _logger;

    public MachineEnrollmentService(
        IMachineIdProvider machineId,
        IDeviceKeyProvider deviceKeyProvider,
        ILicensingClient licensing,
        LicenseStorage storage,
        ILogger<MachineEnrollmentService> logger)
    {
        _machineId = machineId ?? throw new ArgumentNullException(nameof(machineId));
        _deviceKeyProvider = deviceKeyProvider ?? throw new ArgumentNullException(nameof(deviceKeyProvider));
        _licensing = licensing ?? throw new ArgumentNullException(nameof(licensing));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Every failure is swallowed here so a background-service exception cannot stop the host.
        try
        {
            await EnrollIfNeededAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelación normal durante stop del host.
        }
        catch (Exception ex)
        {
            // Catch-all defensivo: NO se aborta el boot — se intenta de nuevo
            // en el próximo arranque.
            _logger.LogWarning(ex, "machine_enrollment_failed_at_startup — degrada; reintenta al próximo boot");
        }
    }

    /// <summary>
    /// Lógica core. Idempotente: si la licencia ya es válida localmente,
    /// retorna sin llamar al gestor ni al <see cref="IDeviceKeyProvider"/>.
    ///
    /// Implementa spec §8.2 gate de enrolada — invariante #20.
    /// </summary>
    /// <param name="cancellationToken">Cancelación cooperativa con el host.</param>
    /// <returns>True si se realizó un enrollment nuevo; false si no fue necesario.</returns>
    public async Task<bool> EnrollIfNeededAsync(CancellationToken cancellationToken)
    {
        // 1. Si ya hay licencia local válida, no spamear al gestor.
        var existing = _storage.Read();
        // A stored license that fails local validation counts the same as none, so an expired or
        // tampered one triggers a fresh enrollment.
        if (existing is not null && _licensing.ValidateLocally(existing).IsValid)
        {
            _logger.LogInformation("machine_enrollment_skip — ya hay licencia válida");
            return false;
        }

        // 2. Obtener machine ID y llave del dispositivo.
        var machineId = await _machineId.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);
        // From here the key is owned by this method; the finally below disposes it whether
        // enrollment succeeds or throws.
        var deviceKey = await _deviceKeyProvider.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);

        // Failures from the licensing client propagate to ExecuteAsync, which logs them; nothing
        // is written to storage in that case, so the next boot retries.
        try
        {
            // 3. Enrollar contra el gestor.
            var license = await _licensing.EnrollAsync(machineId, deviceKey, cancellationToken).ConfigureAwait(false);

            // 4. Persistir el JWT.
            _storage.Write(license.Jwt);

            // Only the machine ID and jti are logged; the JWT itself is kept out of the logs.
            _logger.LogInformation(
                "machine_enrollment_ok machine_id={MachineId} jti={Jti}",
                machineId,
                license.Jti);

            return true;
        }
        finally
        {
            // La llave solo se usa para la enrolada; se libera al terminar.
            deviceKey?.Dispose();
        }
    }
}
