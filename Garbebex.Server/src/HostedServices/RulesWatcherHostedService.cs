using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Rules.Exceptions;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using static Garbebex.Infrastructure.DependencyInjection;
using Garbebex.Infrastructure.Rules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Watcher de updates de reglas. <see cref="BackgroundService"/> residente dentro de
/// <c>Garbebex.Server</c> que implementa el ciclo verify→stage→apply→monitor:
/// poll del manifiesto → detección de update → verificación Ed25519+SHA-256 → descarga + extracción a staging →
/// apply (<see cref="IRulesUpdateApplier"/>) → vigilancia post-apply (<see cref="RulesHealthMonitor"/>).
///
/// Pipeline (modo verificación): <see cref="PollOnceAsync"/> obtiene el manifiesto vía
/// <see cref="IRulesUpdateClient.GetManifestAsync"/>; si la versión remota difiere de la local
/// (<see cref="IRulesEngine.CurrentVersion"/>) invoca <see cref="IReleaseSignatureVerifier.Verify"/>
/// sobre el manifiesto canónico; si pasa, descarga el zip (<see cref="IRulesUpdateClient.DownloadRulesZipAsync"/>),
/// valida su SHA-256, lo extrae a <see cref="RulesWatcherOptions.StagingDirectory"/> y lo somete a
/// <see cref="IRulesEngine.ValidateAsync"/>.
///
/// Cualquier fallo de verificación emite un <c>RULES_UPDATE_REJECTED</c> al audit de Rules con el campo
/// <c>reason</c> correspondiente — las reglas locales y la versión activa nunca se tocan desde aquí.
/// </summary>
public sealed class RulesWatcherHostedService : BackgroundService
{
    private readonly IRulesUpdateClient _updateClient;
    private readonly IRulesEngine _rulesEngine;
    private readonly IReleaseSignatureVerifier _signatureVerifier;
    private readonly RulesWatcherStatusHolder _statusHolder;
    private readonly RulesWatcherOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RulesWatcherHostedService> _logger;

    /// <summary>
    /// Opcionales: sin ellos el watcher corre en modo verificación puro (detecta, verifica y extrae a
    /// staging, pero no aplica ni vigila calidad).
    /// </summary>
    private readonly IRulesUpdateApplier _applier;
    private readonly RulesHealthMonitor _healthMonitor;
    private readonly RulesDirectory _rulesDirectory;
    private readonly IServiceScopeFactory _auditScopeFactory;

    public RulesWatcherHostedService(
        IRulesUpdateClient updateClient,
        IRulesEngine rulesEngine,
        IReleaseSignatureVerifier signatureVerifier,
        RulesWatcherStatusHolder statusHolder,
        RulesWatcherOptions options,
        TimeProvider timeProvider,
        ILogger<RulesWatcherHostedService> logger,
        IRulesUpdateApplier? applier = null,
        RulesHealthMonitor? healthMonitor = null,
        RulesDirectory? rulesDirectory = null,
        IServiceScopeFactory? auditScopeFactory = null)
    {
        ArgumentNullException.ThrowIfNull(updateClient);
        ArgumentNullException.ThrowIfNull(rulesEngine);
        ArgumentNullException.ThrowIfNull(signatureVerifier);
        ArgumentNullException.ThrowIfNull(statusHolder);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _updateClient = updateClient;
        _rulesEngine = rulesEngine;
        _signatureVerifier = signatureVerifier;
        _statusHolder = statusHolder;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;

        _applier = applier!;
        _healthMonitor = healthMonitor!;
        _rulesDirectory = rulesDirectory!;
        _auditScopeFactory = auditScopeFactory!;
    }

    /// <summary>
    /// The loop only stops through cancellation. Each cycle is shielded by RunPollCycleAsync, so a
    /// failing poll never ends the service. The only exception that escapes is the cancellation
    /// caught below.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_options.Disabled)
        {
            _logger.LogInformation(
                "RulesWatcher deshabilitado (GARBEBEX_RULES_WATCHER_DISABLED) — no arranca el loop de poll.");
            return;
        }

        _logger.LogInformation(
            "RulesWatcher: primer poll en {InitialDelay}, luego cada {Interval}. Staging: {Staging}",
            _options.InitialDelay, _options.PollInterval, _options.StagingDirectory);

        try
        {
            // The first poll waits InitialDelay so startup is not slowed by network calls. With
            // the defaults, polls happen at about 2, 62 and 122 minutes after start.
            await Task.Delay(_options.InitialDelay, stoppingToken).ConfigureAwait(false);

            while (!stoppingToken.IsCancellationRequested)
            {
                await RunPollCycleAsync(stoppingToken).ConfigureAwait(false);
                // The interval is measured from the end of one cycle, not its start. A cycle that
                // takes 5 minutes with a 60-minute interval gives a 65-minute spacing between
                // starts.
                await Task.Delay(_options.PollInterval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown limpio del host.
        }
    }

    /// <summary>
    /// Ejecuta un ciclo de poll protegido contra excepciones inesperadas — un fallo puntual no tumba el loop.
    /// </summary>
    internal async Task RunPollCycleAsync(CancellationToken ct)
    {
        // Any failure other than host shutdown is logged and reported as Unreachable, so the next
        // cycle still runs.
        try
        {
            await PollOnceAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "rules_watcher_cycle_error — error={Error}. Se reintenta al próximo ciclo.",
                ex.GetType().Name);
            PublishStatus(RulesWatcherCheckResult.Unreachable);
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        _logger.LogDebug("rules_watcher_poll_start");

        var manifest = await _updateClient.GetManifestAsync(ct).ConfigureAwait(false);
        if (manifest is null)
        {
            _logger.LogWarning(
                "rules_watcher_unreachable — releases.example no devolvió un manifiesto válido. " +
                "Las reglas actuales siguen vigentes; se reintenta en {Interval}.",
                _options.PollInterval);
            PublishStatus(RulesWatcherCheckResult.Unreachable);
            return;
        }

        var remoteVersion = manifest.Rules.Version;
        var localVersion = _rulesEngine.CurrentVersion;

        // Any ordinal difference counts as an update, not only a higher version. A remote version
        // that is lower, or differs only in case, still starts verification. A null local version
        // always differs.
        if (string.Equals(remoteVersion, localVersion, StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "rules_watcher_up_to_date — versión local '{Version}' == remota; nada que descargar.",
                remoteVersion);
            PublishStatus(RulesWatcherCheckResult.UpToDate);
            return;
        }

        _logger.LogInformation(
            "rules_watcher_update_detected — local='{Local}' remota='{Remote}'. Iniciando verificación.",
            localVersion ?? "(ninguna)", remoteVersion);

        // A null manifest and matching versions have already returned, so only a changed version
        // reaches here.
        await VerifyAndStageAsync(manifest, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifica la firma Ed25519 del manifiesto, descarga + valida SHA-256 del zip, lo extrae a staging y lo
    /// somete a la validación de schema del motor. Cualquier fallo aborta sin tocar las reglas activas y sin
    /// avanzar la versión local. Publica el <c>RULES_UPDATE_REJECTED</c> al audit de Rules.
    /// </summary>
    private async Task VerifyAndStageAsync(RulesReleaseManifest manifest, CancellationToken ct)
    {
        // The order is signature, then download, then hash, then extract, then schema. The zip is
        // downloaded only after the signature passes, and the hash is checked against the manifest
        // the signature covered.
        var version = manifest.Rules.Version;

        if (!VerifyManifestSignature(manifest))
        {
            EmitRejected(version, "signature_invalid",
                "la firma Ed25519 del manifiesto no validó contra la clave pública embebida");
            PublishStatus(RulesWatcherCheckResult.Rejected, rejectionReason: "signature_invalid");
            return;
        }

        // A failed download is reported as Unreachable, not Rejected, and no audit event is
        // emitted. The next cycle tries again.
        var content = await _updateClient.DownloadRulesZipAsync(manifest.Rules.Url, ct).ConfigureAwait(false);
        if (content is null)
        {
            _logger.LogWarning(
                "rules_watcher_zip_unreachable — no se pudo descargar el zip v{Version} de {Url}.",
                version, manifest.Rules.Url);
            PublishStatus(RulesWatcherCheckResult.Unreachable);
            return;
        }

        var actualSha256 = ComputeSha256Hex(content);
        // The manifest hash is trimmed and compared ignoring case, so an upper-case or padded hex
        // value still matches the lower-case hash computed here.
        var expectedSha256 = manifest.Rules.Sha256.Trim();
        if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            EmitRejected(version, "sha256_mismatch",
                $"el SHA-256 del zip ({actualSha256}) no coincide con el del manifiesto ({expectedSha256})");
            PublishStatus(RulesWatcherCheckResult.Rejected, rejectionReason: "sha256_mismatch");
            return;
        }

        var stagingDir = _options.StagingDirectory;
        // The staging folder is wiped just before extraction, so only files from this release are
        // ever validated and applied. Any earlier staged release is lost at this point.
        ResetStagingDirectory(stagingDir);

        try
        {
            ExtractZip(content, stagingDir);
        }
        catch (InvalidDataException ex)
        {
            EmitRejected(version, "schema_invalid",
                $"el zip v{version} no se pudo extraer: {ex.Message}");
            PublishStatus(RulesWatcherCheckResult.Rejected, rejectionReason: "schema_invalid");
            return;
        }

        try
        {
            await _rulesEngine.ValidateAsync(stagingDir, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is RulesValidationException or UnsupportedRulesSchemaException)
        {
            EmitRejected(version, "schema_invalid",
                $"el RuleSet v{version} no pasó la validación de schema: {ex.Message}");
            PublishStatus(RulesWatcherCheckResult.Rejected, rejectionReason: "schema_invalid");
            return;
        }

        _logger.LogInformation(
            "rules_watcher_update_staged — release v{Version} verificado (firma + SHA-256 + schema) y extraído en '{Staging}'.",
            version, stagingDir);

        // UpdateStaged is published before apply, so the status stays update_staged even when
        // apply later fails or is skipped.
        PublishStatus(RulesWatcherCheckResult.UpdateStaged, stagedVersion: version);

        await ApplyAndMonitorAsync(version, stagingDir, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Apply del release staged + vigilancia post-apply. Si los servicios opcionales no están cableados,
    /// queda el modo verificación puro (sin aplicar). Errores del apply se loguean y el watcher continúa.
    /// </summary>
    private async Task ApplyAndMonitorAsync(string version, string stagingDir, CancellationToken ct)
    {
        // Either missing dependency keeps verification-only mode. The staging folder is left in
        // place until the next update resets it.
        if (_applier is null || _rulesDirectory is null)
        {
            _logger.LogDebug(
                "rules_watcher_apply_skipped — no hay applier cableado (modo STORY-0030 puro). " +
                "staging='{Staging}' queda para aplicación manual.", stagingDir);
            return;
        }

        RulesApplyResult applyResult;
        var currentRulesPath = _rulesDirectory.Path;
        try
        {
            applyResult = await _applier.ApplyAsync(stagingDir, currentRulesPath, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "RULES_APPLY_FAILED — apply de v{Version} falló: {Error}. " +
                "Las reglas anteriores siguen activas (rollback automático del applier). El watcher continúa.",
                version, ex.GetType().Name);
            return;
        }

        if (_healthMonitor is null)
        {
            _logger.LogWarning(
                "rules_watcher_monitor_absent — apply de v{Version} OK pero el RulesHealthMonitor no está cableado. " +
                "El update queda activo sin vigilancia post-apply.", version);
            return;
        }

        // Fire-and-forget sobre el resultado aplicado: el monitor corre en background mientras el poll
        // cycle continúa.
        _ = Task.Run(async () =>
        {
            try
            {
                await _healthMonitor.BeginWatchAsync(applyResult, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // cancelación normal del shutdown.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "rules_health_monitor_unhandled — ventana de vigilancia v{Version} terminó por excepción: {Error}.",
                    version, ex.GetType().Name);
            }
        }, ct);
    }

    /// <summary>
    /// Any missing, malformed or non-canonicalizable signature counts as invalid, and the release
    /// is rejected without being downloaded.
    /// </summary>
    private bool VerifyManifestSignature(RulesReleaseManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.Signature))
        {
            _logger.LogWarning(
                "rules_watcher_signature_absent — el manifiesto v{Version} no trae campo 'signature'.",
                manifest.Rules.Version);
            return false;
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = System.Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException)
        {
            _logger.LogWarning(
                "rules_watcher_signature_not_base64 — el campo 'signature' del manifiesto v{Version} no es base64 válido.",
                manifest.Rules.Version);
            return false;
        }

        byte[] canonical;
        try
        {
            // The signature is checked over the canonical form of the raw JSON, not over the
            // parsed object. The bytes that were signed must be rebuilt the same way here.
            canonical = RulesManifestCanonicalizer.CanonicalizeToBytes(manifest.RawJson);
        }
        catch (System.ArgumentException ex)
        {
            _logger.LogWarning(ex,
                "rules_watcher_manifest_not_canonicalizable — manifiesto v{Version}.",
                manifest.Rules.Version);
            return false;
        }

        return _signatureVerifier.Verify(canonical, signatureBytes);
    }

    private static string ComputeSha256Hex(byte[] content)
    {
        var hash = SHA256.HashData(content);
        // Lower-case hex gives 64 characters for the 32-byte digest, for example "e3b0c442…".
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Vacía el directorio de staging dejándolo listo para una extracción limpia. El staging no acumula versiones:
    /// si una descarga previa quedó a medias o una rejection fue parcial, se limpia entero.
    /// </summary>
    private static void ResetStagingDirectory(string stagingDir)
    {
        if (Directory.Exists(stagingDir))
        {
            // A recursive delete throws if a file is locked. That exception is not caught in
            // VerifyAndStageAsync and ends the cycle as Unreachable.
            Directory.Delete(stagingDir, recursive: true);
        }

        Directory.CreateDirectory(stagingDir);
    }

    /// <summary>
    /// Extrae el zip de reglas a <paramref name="destinationDir"/>. Valida que ninguna entry escape del
    /// directorio destino (path traversal "zip-slip"): si una entry resuelve fuera de <paramref name="destinationDir"/>
    /// se aborta con <see cref="InvalidDataException"/>, igual que un zip corrupto.
    /// </summary>
    private static void ExtractZip(byte[] zipBytes, string destinationDir)
    {
        var fullDestinationDir = Path.GetFullPath(destinationDir);
        // The trailing separator stops a sibling such as "staging2" from passing the prefix check
        // for "staging". The ordinal comparison is case-sensitive.
        var destinationPrefix = Path.EndsInDirectorySeparator(fullDestinationDir)
            ? fullDestinationDir
            : fullDestinationDir + Path.DirectorySeparatorChar;

        using var zipStream = new MemoryStream(zipBytes, writable: false);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);

        foreach (var entry in archive.Entries)
        {
            // GetFullPath resolves ".." segments, so an entry like "../x.json" lands outside the
            // prefix and is rejected. A rooted entry name makes Combine ignore the destination and
            // is rejected the same way.
            var targetPath = Path.GetFullPath(Path.Combine(fullDestinationDir, entry.FullName));

            if (!targetPath.StartsWith(destinationPrefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"la entrada '{entry.FullName}' del zip apunta fuera de staging/ (zip-slip)");
            }

            // An empty Name means the entry is a directory, such as "rules/". Only the folder is
            // created for it.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(targetPath);
                continue;
            }

            var parent = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwrite lets a later duplicate entry replace an earlier file with the same path.
            entry.ExtractToFile(targetPath, overwrite: true);
        }
    }

    /// <summary>
    /// The log line is written immediately. The audit write runs in the background, so it may
    /// finish after the status is published, or not at all.
    /// </summary>
    private void EmitRejected(string version, string reason, string detail)
    {
        _logger.LogWarning(
            "RULES_UPDATE_REJECTED reason=\"{Reason}\" version=\"{Version}\" — {Detail}. " +
            "El release se descarta; las reglas locales siguen intactas.",
            reason, version, detail);

        PersistAuditAsync(
            eventType: "RULES_UPDATE_REJECTED",
            payload: new Dictionary<string, object?>
            {
                ["version"] = version,
                ["reason"] = reason,
                ["detail"] = detail,
                ["rejected_at"] = _timeProvider.GetUtcNow(),
            });
    }

    /// <summary>
    /// Persiste el evento de audit en una task fire-and-forget con su propio scope (el watcher vive como
    /// <see cref="BackgroundService"/> singleton; el <see cref="IRulesAuditLog"/> scoped requiere un scope
    /// propio para resolverse).
    /// </summary>
    private void PersistAuditAsync(string eventType, IReadOnlyDictionary<string, object?> payload)
    {
        // With no scope factory, rejections reach only the log.
        if (_auditScopeFactory is null)
        {
            // Sin factory no podemos resolver el scoped IRulesAuditLog — el ciclo seguirá, pero la entrada
            // no se persiste.
            return;
        }

        // The audit task runs without a token, and the append uses CancellationToken.None.
        // Shutdown therefore does not cancel an append already in progress.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var scope = _auditScopeFactory.CreateAsyncScope();
                var auditLog = scope.ServiceProvider.GetService<IRulesAuditLog>();
                // An unregistered audit log is skipped silently, with no warning.
                if (auditLog is null)
                {
                    return;
                }

                var payloadJson = JsonSerializer.Serialize(payload);
                await auditLog.AppendAsync(
                    new RulesEvent { EventType = eventType, PayloadJson = payloadJson },
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // shutdown; no se loguea como error.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "rules_watcher_audit_persist_failed event_type={EventType} error={Error}.",
                    eventType, ex.GetType().Name);
            }
        });
    }

    private void PublishStatus(
        RulesWatcherCheckResult result,
        string? stagedVersion = null,
        string? rejectionReason = null)
    {
        // Every call replaces the whole status. Fields not passed reset to null, so StagedVersion
        // and LastRejectionReason never carry over from an earlier cycle.
        _statusHolder.Set(new RulesWatcherStatus(
            LastCheckAt: _timeProvider.GetUtcNow(),
            LastCheckResult: result,
            StagedVersion: stagedVersion,
            LastRejectionReason: rejectionReason));
    }
}
