using Garbebex.Auth.Vault;
using Garbebex.Auth.Vault.Tpm;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Vault;

/// <summary>
/// Implementación real de <see cref="IVaultStatusProvider"/>
/// que el handler de /api/v1/health consume para incluir el bloque <c>tpm</c> y los
/// campos <c>unlock_via</c>/<c>sealed_at</c> del JSON final.
///
/// Estructura — agregador:
/// - Lee <c>VaultConfig</c> (singleton) → <c>sealed_at</c> + presencia de <c>tpm_seal_blob</c>.
/// - Lee <c>SolVault.IsUnlocked</c> → <c>vault status</c> y disparador de gating de
///   <c>GetLastTpmUnsealStatusAsync</c> (sólo se consulta sol_events cuando vault está
///   sellado).
/// - Probe del TPM → <c>tpm.provider</c>.
/// - Sentinel de unseal más reciente en sol_events → <c>tpm.status</c>.
/// - Sentinel de unlock más reciente → <c>unlock_via</c>.
/// </summary>
public sealed class VaultStatusProvider : IVaultStatusProvider
{
    private readonly Garbebex.Auth.IVaultConfigRepository _vaultConfigRepo;
    private readonly ISolVault _solVault;
    private readonly ITpmSealProvider _tpmSealProvider;
    private readonly GarbebexDbContext _db;
    private readonly ILogger<VaultStatusProvider> _logger;

    public VaultStatusProvider(
        Garbebex.Auth.IVaultConfigRepository vaultConfigRepo,
        ISolVault solVault,
        ITpmSealProvider tpmSealProvider,
        GarbebexDbContext db,
        ILogger<VaultStatusProvider> logger)
    {
        _vaultConfigRepo = vaultConfigRepo ?? throw new ArgumentNullException(nameof(vaultConfigRepo));
        _solVault = solVault ?? throw new ArgumentNullException(nameof(solVault));
        _tpmSealProvider = tpmSealProvider ?? throw new ArgumentNullException(nameof(tpmSealProvider));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<VaultStatusResponse> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var config = await _vaultConfigRepo.GetAsync(cancellationToken).ConfigureAwait(false);

        // The hardware chip is probed before the uninitialized check, so the tpm block is filled
        // in even when the store has never been initialized.
        var tpm = await BuildTpmInfoAsync(config, cancellationToken).ConfigureAwait(false);

        // Vault sin inicializar (KekSalt == null) → estado "uninitialized"; resto según SolVault.IsUnlocked.
        if (config?.KekSalt is null)
        {
            // The uninitialized response carries no sealed_at or unlock_via, even if the config
            // row holds a seal date.
            return new VaultStatusResponse(
                Status: nameof(VaultStatus.Uninitialized).ToLowerInvariant(),
                SealedAt: null,
                Tpm: tpm,
                UnlockVia: null);
        }

        // Once a salt exists, the status comes only from the in-memory unlock flag and never from
        // the database.
        var status = _solVault.IsUnlocked
            ? VaultStatus.Ok
            : VaultStatus.Locked;

        // sealed_at: tomado de VaultConfig; null si nunca hubo seal persistido.
        var sealedAt = config.SealedAt;

        // unlock_via: leído del último sol_event de unlock. null si vault está sellado
        // o si la lectura falla.
        string? unlockVia = status == VaultStatus.Ok
            ? await GetLastUnlockViaAsync(cancellationToken).ConfigureAwait(false)
            : null;

        return new VaultStatusResponse(
            Status: status.ToString().ToLowerInvariant(),
            SealedAt: sealedAt,
            Tpm: tpm,
            UnlockVia: unlockVia);
    }

    /// <summary>
    /// Lee el último <c>sol_event</c> VAULT_UNLOCKED o VAULT_TPM_UNSEAL_OK. Un VAULT_TPM_UNSEAL_OK
    /// se reporta como <c>via='tpm_auto'</c>; para VAULT_UNLOCKED se lee la propiedad <c>method</c>
    /// del payload.
    ///
    /// Tolerante a fallos de DB: si SolEvent está vacío o falla la lectura, retorna null
    /// y se loggea — /health degrada graciosamente sin reportar un valor inventado.
    /// </summary>
    private async Task<string?> GetLastUnlockViaAsync(CancellationToken ct)
    {
        try
        {
            // The highest Id is taken as the most recent event, so this relies on Id growing in
            // insertion order.
            var lastUnlock = await _db.SolEvents
                .AsNoTracking()
                .Where(e => e.EventType == "VAULT_UNLOCKED"
                         || e.EventType == "VAULT_TPM_UNSEAL_OK")
                .OrderByDescending(e => e.Id)
                .Select(e => new { e.EventType, e.PayloadJson })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (lastUnlock is null) return null;

            // A TPM unseal event reports "tpm_auto" without reading its payload.
            if (lastUnlock.EventType == "VAULT_TPM_UNSEAL_OK")
            {
                return "tpm_auto";
            }

            // Para eventos legacy VAULT_UNLOCKED el payload puede no llevar `method` — degradar a null.
            using var doc = System.Text.Json.JsonDocument.Parse(lastUnlock.PayloadJson);
            // A method that is missing or not a string gives null instead of an invented value.
            if (doc.RootElement.TryGetProperty("method", out var viaEl) &&
                viaEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return viaEl.GetString();
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "No se pudo leer el último sol_event de unlock — /health reporta unlock_via=null.");
            return null;
        }
    }

    /// <summary>
    /// Construye el bloque <c>tpm</c> de /health. Llama a <see cref="ITpmSealProvider.ProbeAsync"/>
    /// y, si vault está sellado y la cápsula TPM existe, consulta el último sol_event
    /// para detectar <c>pcr_mismatch</c> o <c>tpm_key_missing</c>.
    /// </summary>
    private async Task<VaultTpmInfo> BuildTpmInfoAsync(Garbebex.Domain.Entities.VaultConfig? config, CancellationToken ct)
    {
        TpmCapability cap;
        try
        {
            cap = await _tpmSealProvider.ProbeAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Probe del TPM falló en /health — se reporta status unknown.");
            return new VaultTpmInfo(false, "unknown", null);
        }

        var sealedAt = config?.SealedAt;
        var hasBlob = config?.TpmSealBlob is { Length: > 0 };

        switch (cap.Status)
        {
            case TpmCapabilityStatus.NotPresent:
                return new VaultTpmInfo(false, "not_present", null);

            case TpmCapabilityStatus.Disabled:
                return new VaultTpmInfo(false, "disabled", null);

            case TpmCapabilityStatus.Version10:
                return new VaultTpmInfo(false, "version_10", null);

            case TpmCapabilityStatus.ProviderUnavailable:
                return new VaultTpmInfo(false, "provider_unavailable", null);

            case TpmCapabilityStatus.Available:
            // The default case shares the Available branch, so any capability status without its
            // own case is reported as available and goes on to the blob and seal checks.
            default:
                // A blob of length zero counts as no blob, the same as a null one, so the result
                // is "available_not_sealed".
                if (!hasBlob)
                {
                    return new VaultTpmInfo(true, "available_not_sealed", cap.ProviderName, sealedAt);
                }

                // Cápsula existe. Si el vault está abierto, asumimos unseal OK (no leemos sol_event).
                // Si está sellado, miramos el último sol_event TPM para diagnosticar.
                if (_solVault.IsUnlocked)
                {
                    return new VaultTpmInfo(true, "unsealed_ok", cap.ProviderName, sealedAt);
                }

                // The event log is read only when the store is sealed and a blob exists, so an
                // open store costs no extra query.
                var lastUnsealReason = await GetLastTpmUnsealStatusAsync(ct).ConfigureAwait(false);
                // Only these two reasons pass through; a null or any other reason, including a
                // failed read, is reported as "sealed".
                var tpmStatus = lastUnsealReason switch
                {
                    "pcr_mismatch"    => "pcr_mismatch",
                    "tpm_key_missing" => "tpm_key_missing",
                    _                 => "sealed"
                };
                return new VaultTpmInfo(true, tpmStatus, cap.ProviderName, sealedAt);
        }
    }

    /// <summary>
    /// Lee el último <c>sol_event</c> de tipo VAULT_TPM_UNSEAL_OK | VAULT_TPM_UNSEAL_FAILED | VAULT_RESEALED
    /// y, si es un VAULT_TPM_UNSEAL_FAILED, retorna su <c>reason</c> del JSON payload.
    /// null si no hay sol_events, el último no es un fallo o no hay campo reason.
    /// </summary>
    private async Task<string?> GetLastTpmUnsealStatusAsync(CancellationToken ct)
    {
        try
        {
            var lastTpmEvent = await _db.SolEvents
                .AsNoTracking()
                .Where(e => e.EventType == "VAULT_TPM_UNSEAL_OK"
                         || e.EventType == "VAULT_TPM_UNSEAL_FAILED"
                         || e.EventType == "VAULT_RESEALED")
                .OrderByDescending(e => e.Id)
                .Select(e => new { e.EventType, e.PayloadJson })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (lastTpmEvent is null) return null;
            // Only the newest matching event counts, so a later VAULT_TPM_UNSEAL_OK or
            // VAULT_RESEALED hides an older failure.
            if (lastTpmEvent.EventType != "VAULT_TPM_UNSEAL_FAILED") return null;

            // A null or malformed payload makes Parse throw, which the catch below also turns into
            // null.
            using var doc = System.Text.Json.JsonDocument.Parse(lastTpmEvent.PayloadJson);
            // GetString throws when reason is not a JSON string or null; the catch below then
            // turns that into null, which ends as "sealed".
            if (doc.RootElement.TryGetProperty("reason", out var reasonEl))
            {
                return reasonEl.GetString();
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "No se pudo leer el último sol_event TPM — /health reporta 'sealed'.");
            return null;
        }
    }
}
