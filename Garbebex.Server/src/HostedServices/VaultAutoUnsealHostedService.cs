/*
 * At host startup, makes one attempt to unlock the vault with a key-encryption key sealed in the
 * TPM, and records how the attempt ended as a row in the sol_events table. ExecuteAsync calls
 * TryAutoUnsealAsync once and catches anything it throws, so a failure leaves the vault locked
 * instead of stopping the host. TryAutoUnsealAsync opens a DI scope and puts the DbContext into
 * the system scope. It then reads the vault config and returns without writing an event if the
 * vault has no salt or no seal blob. Otherwise it probes the TPM, unseals the blob and hands the
 * raw key to SolVaultService.
 */
using Garbebex.Auth;
using Garbebex.Auth.Vault.Tpm;
using Garbebex.Auth.Vault.Tpm.Exceptions;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Vault;
using Garbebex.Server.Middleware;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using System.Text.Json;

namespace Garbebex.Server.HostedServices;

public sealed class VaultAutoUnsealHostedService : BackgroundService
{
    /// <summary>
    /// The repository and DbContext come from a scope created inside TryAutoUnsealAsync, so a
    /// scoped DbContext is never held by this long-lived service.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SolVaultService _solVault;
    private readonly ITpmSealProvider _tpmSealProvider;
    private readonly ILogger<VaultAutoUnsealHostedService> _logger;

    public VaultAutoUnsealHostedService(
        IServiceScopeFactory scopeFactory,
        SolVaultService solVault,
        ITpmSealProvider tpmSealProvider,
        ILogger<VaultAutoUnsealHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _solVault = solVault;
        _tpmSealProvider = tpmSealProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // BackgroundService.ExecuteAsync corre en un thread to pool al startup.
        // No abortes el host si falla — degradamos al estado locked clásico.
        try
        {
            // Runs only once, with no retry loop, so the service finishes after this call.
            await TryAutoUnsealAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Falló el TPM auto-unseal del vault. El vault queda locked — usar recovery passphrase.");
        }
    }

    private async Task TryAutoUnsealAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var vaultConfigRepo = scope.ServiceProvider.GetRequiredService<IVaultConfigRepository>();
        var dbCtx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

        // This runs on the same DbContext before the config read and before any event insert, so
        // all of them go through this system scope.
        await EmpresaScopeMiddleware.WithSystemScopeAsync(dbCtx, ct).ConfigureAwait(false);

        var config = await vaultConfigRepo.GetAsync(ct).ConfigureAwait(false);
        // A config row without KekSalt counts as an uninitialized vault, and no event is written
        // for it.
        if (config is null || config.KekSalt is null)
        {
            _logger.LogInformation("Vault sin inicializar — TPM auto-unseal omitido.");
            return;
        }
        // An empty blob is treated the same as a missing one: the vault needs a manual unlock and
        // no event is written.
        if (config.TpmSealBlob is null || config.TpmSealBlob.Length == 0)
        {
            _logger.LogInformation(
                "Vault inicializado sin TPM seal. Se requiere unlock manual con recovery passphrase.");
            return;
        }

        var capability = await _tpmSealProvider.ProbeAsync(ct).ConfigureAwait(false);
        // Any status other than Available stops the attempt, and the status name is stored in the
        // event detail.
        if (capability.Status != TpmCapabilityStatus.Available)
        {
            _logger.LogWarning(
                "Vault sellado con TPM pero el TPM no está disponible ({Reason}). " +
                "El vault queda locked — usar recovery passphrase.",
                capability.Status);
            await EmitUnsealFailedAsync(dbCtx, "tpm_not_available",
                new { status = capability.Status.ToString() }, ct).ConfigureAwait(false);
            return;
        }

        try
        {
            // Only the two exception types below are caught here. Any other failure from
            // UnsealAsync or SetKekFromTpmUnsealAsync goes up to ExecuteAsync, which logs it and
            // writes no event.
            var rawKek = await _tpmSealProvider.UnsealAsync(config.TpmSealBlob, ct).ConfigureAwait(false);
            await _solVault.SetKekFromTpmUnsealAsync(rawKek, ct).ConfigureAwait(false);

            // The OK event is written only after SolVaultService has accepted the key.
            await EmitUnsealOkAsync(dbCtx, ct).ConfigureAwait(false);
            _logger.LogInformation("Vault auto-desbloqueado via TPM — sin recovery passphrase.");
        }
        catch (PcrMismatchException ex)
        {
            _logger.LogWarning(
                "TPM auto-unseal abortado: los PCRs cambiaron (probable BIOS update). " +
                "El vault queda locked — usar POST /vault/init/reseal.");
            await EmitUnsealFailedAsync(dbCtx, "pcr_mismatch",
                new { expected = ex.ExpectedPcrs, actual = ex.ActualPcrs }, ct).ConfigureAwait(false);
        }
        catch (TpmKeyMissingException)
        {
            _logger.LogWarning(
                "TPM auto-unseal abortado: la NCrypt key del seal ya no existe " +
                "(TPM clear o cambio de hardware). El vault queda locked — usar recovery passphrase.");
            await EmitUnsealFailedAsync(dbCtx, "tpm_key_missing", null, ct).ConfigureAwait(false);
        }
    }

    private static async Task EmitUnsealOkAsync(GarbebexDbContext dbCtx, CancellationToken ct)
    {
        // Payload minimal: solo metadata operacional.
        await InsertSolEventAsync(dbCtx,
            eventType: "VAULT_TPM_UNSEAL_OK",
            payloadObject: new { method = "auto_unseal" },
            ct).ConfigureAwait(false);
    }

    private static async Task EmitUnsealFailedAsync(GarbebexDbContext dbCtx, string reason, object? extra, CancellationToken ct)
    {
        // With reason "tpm_key_missing" and a null extra, the payload serializes to
        // {"reason":"tpm_key_missing"}. When extra is given, it is nested under "detail".
        object payload = extra is null ? new { reason } : new { reason, detail = extra };
        await InsertSolEventAsync(dbCtx,
            eventType: "VAULT_TPM_UNSEAL_FAILED",
            payloadObject: payload,
            ct).ConfigureAwait(false);
    }

    private static async Task InsertSolEventAsync(
        GarbebexDbContext dbCtx,
        string eventType,
        object payloadObject,
        CancellationToken ct)
    {
        var ts = DateTimeOffset.UtcNow;
        var zeroHash = new string('0', 64);
        var payloadJson = JsonSerializer.Serialize(payloadObject);

        // EF Core turns {0}–{4} into positional parameters, and the payload arrives as text, so it
        // is cast with ::jsonb. The two NpgsqlParameter objects are matched to @empresa_id and
        // @user_id by name, and their Uuid type makes DBNull bind as a typed null.
        await dbCtx.Database.ExecuteSqlRawAsync(
            @"INSERT INTO garbebex_core.sol_events
                  (event_type, empresa_id, user_id, payload,
                   created_at, prev_hash, hash)
              VALUES ({0}, @empresa_id, @user_id, {1}::jsonb, {2}, {3}, {4})",
            new object[]
            {
                eventType, payloadJson, ts, zeroHash, zeroHash,
                new NpgsqlParameter("empresa_id", NpgsqlDbType.Uuid) { Value = DBNull.Value },
                new NpgsqlParameter("user_id", NpgsqlDbType.Uuid) { Value = DBNull.Value },
            },
            ct).ConfigureAwait(false);
    }
}
