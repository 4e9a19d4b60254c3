/*
 * Replaces the live rules directory with a staged one and reloads the engine, keeping the replaced
 * directory at currentPath plus ".backup" so the health monitor can later delete it or roll back
 * to it. ApplyAsync first repairs or clears leftovers of an earlier apply, moves current to backup
 * and staging to current, reloads, and records an audit event in the background. If the move or
 * the reload throws, TryRollbackAsync quarantines the new folder and restores and reloads the
 * backup, and the original exception is rethrown. The returned RulesApplyResult carries the
 * versions and paths the monitor uses.
 */
using System.Globalization;
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Rules;

/// <summary>
/// Implementación de <see cref="IRulesUpdateApplier"/> a nivel filesystem: respalda el RuleSet
/// activo con sufijo <c>.backup</c> y mueve el staging verificado a su sitio (un rename — atomicidad
/// dentro del mismo filesystem). Si el reload del motor falla, restaura el backup y mueve el set
/// nuevo fallido a cuarentena para diagnóstico. El <c>RulesHealthMonitor</c> vigila la ventana
/// posterior antes de confirmar.
/// </summary>
public sealed class RulesUpdateApplier : IRulesUpdateApplier
{
    /// <summary>
    /// Appended to currentPath, e.g. "/rules/current" becomes "/rules/current.backup"; the monitor
    /// receives this path through RulesApplyResult.BackupPath.
    /// </summary>
    public const string BackupSuffix = ".backup";

    private readonly IRulesEngine _rulesEngine;
    private readonly ILogger<RulesUpdateApplier> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly IServiceScopeFactory? _auditScopeFactory;

    public RulesUpdateApplier(
        IRulesEngine rulesEngine,
        ILogger<RulesUpdateApplier> logger,
        TimeProvider? timeProvider = null,
        IServiceScopeFactory? auditScopeFactory = null)
    {
        ArgumentNullException.ThrowIfNull(rulesEngine);
        ArgumentNullException.ThrowIfNull(logger);
        _rulesEngine = rulesEngine;
        _logger = logger;
        // The clock is used only for the audit timestamp; the quarantine folder name reads
        // DateTime.UtcNow directly.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _auditScopeFactory = auditScopeFactory;
    }

    public async Task<RulesApplyResult> ApplyAsync(string stagingPath, string currentPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentPath);
        if (!Directory.Exists(stagingPath))
        {
            throw new InvalidOperationException(
                $"el directorio de staging '{stagingPath}' no existe — el watcher debe dejar el RuleSet verificado allí antes de llamar al applier");
        }

        var backupPath = currentPath + BackupSuffix;
        // Read before any reload, so it is the version loaded before this apply; it may be null,
        // which the log prints as "(ninguna)".
        var previousVersion = _rulesEngine.CurrentVersion;

        // Limpiar un backup huérfano de un apply anterior interrumpido (defensivo).
        if (Directory.Exists(backupPath) && !Directory.Exists(currentPath))
        {
            // El backup es la única copia válida: se restaura como current antes de respaldar.
            Directory.Move(backupPath, currentPath);
        }
        else if (Directory.Exists(backupPath))
        {
            // When both folders exist, the current one is kept and the older backup is dropped, so
            // the backup made below holds the set being replaced.
            _logger.LogWarning(
                "rules_apply_stale_backup_removed — '{Backup}' existía antes del apply; se borra previa al respaldo.",
                backupPath);
            Directory.Delete(backupPath, recursive: true);
        }

        // False on a first apply: no backup is made, the result's BackupPath is null, and a
        // failure has no previous set to restore.
        var hadPrevious = Directory.Exists(currentPath);
        if (hadPrevious)
        {
            Directory.Move(currentPath, backupPath);
        }

        try
        {
            // Inside the try, so a failed move also rolls back; the current folder then does not
            // exist, nothing is quarantined and the backup is moved back.
            Directory.Move(stagingPath, currentPath);
            await _rulesEngine.ReloadAsync(currentPath, ct).ConfigureAwait(false);

            // The applied version comes from the engine after reload, not from the staging folder.
            var applied = _rulesEngine.CurrentVersion;
            _logger.LogInformation(
                "RULES_APPLIED — previous=\"{Previous}\" applied=\"{Applied}\" current=\"{Current}\" backup=\"{Backup}\". El RulesHealthMonitor vigila la ventana de 10 min antes de confirmar.",
                previousVersion ?? "(ninguna)",
                applied,
                currentPath,
                hadPrevious ? backupPath : "(ninguno)");

            PersistAuditAsync("RULES_UPDATED", new Dictionary<string, object?>
            {
                ["from"] = previousVersion,
                ["to"] = applied,
                ["applied_at"] = _timeProvider.GetUtcNow()
            });

            return new RulesApplyResult(
                AppliedVersion: applied,
                PreviousVersion: previousVersion,
                CurrentPath: currentPath,
                BackupPath: hadPrevious ? backupPath : null);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "RULES_APPLY_FAILED — el reload del RuleSet nuevo en '{Current}' falló: {Error}. Restaurando desde el backup '{Backup}'.",
                currentPath,
                ex.GetType().Name,
                backupPath);

            // TryRollbackAsync logs its own errors instead of throwing, so the caller always
            // receives the original exception.
            await TryRollbackAsync(currentPath, backupPath, hadPrevious, ct).ConfigureAwait(false);
            throw;
        }
    }

    private async Task TryRollbackAsync(string currentPath, string backupPath, bool hadPrevious, CancellationToken ct)
    {
        try
        {
            // 1) Mover el RuleSet fallido a una carpeta de cuarentena para diagnóstico.
            if (Directory.Exists(currentPath))
            {
                // The ".failed-" suffix with a 17-digit UTC timestamp keeps these folders apart
                // from the monitor's ".rolledback-" ones.
                var quarantinePath = $"{currentPath}.failed-{DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)}";
                Directory.Move(currentPath, quarantinePath);
                _logger.LogWarning(
                    "rules_apply_quarantined — RuleSet fallido movido a '{Quarantine}' para diagnóstico.",
                    quarantinePath);
            }

            // 2) Restaurar el backup si existía (cubre el primer-apply fail, donde no había previo).
            if (hadPrevious && Directory.Exists(backupPath))
            {
                // Runs after the quarantine move, since Directory.Move fails when the destination
                // exists.
                Directory.Move(backupPath, currentPath);

                try
                {
                    await _rulesEngine.ReloadAsync(currentPath, ct).ConfigureAwait(false);
                    _logger.LogWarning(
                        "RULES_ROLLBACK — restauradas desde '{Backup}'. CurrentVersion=\"{Version}\".",
                        backupPath,
                        _rulesEngine.CurrentVersion);
                }
                catch (Exception reloadEx)
                {
                    // El backup volvió al path pero el motor tampoco puede recargarlo. Logueamos y
                    // dejamos el estado best-effort.
                    _logger.LogError(
                        reloadEx,
                        "rules_rollback_reload_failed — el motor no pudo recargar el backup. Mantiene en memoria el último set válido que tenía cargado.");
                }
            }
            else
            {
                // Also reached when a previous set existed but its backup folder is gone.
                _logger.LogWarning(
                    "rules_rollback_no_backup — no había versión previa para restaurar; el motor queda como estaba antes del apply.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "rules_rollback_io_error — fallo de IO durante el rollback. Inspección manual requerida en '{Current}' y '{Backup}'.",
                currentPath,
                backupPath);
        }
    }

    private void PersistAuditAsync(string eventType, IReadOnlyDictionary<string, object?> payload)
    {
        if (_auditScopeFactory is null)
        {
            return;
        }

        // Not awaited: the apply returns without waiting for the audit write, and the event is
        // skipped when no IRulesAuditLog is registered.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var scope = _auditScopeFactory.CreateAsyncScope();
                var log = scope.ServiceProvider.GetService<IRulesAuditLog>();
                if (log is null)
                {
                    return;
                }

                var json = JsonSerializer.Serialize(payload);
                await log.AppendAsync(new RulesEvent
                {
                    EventType = eventType,
                    PayloadJson = json
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // best-effort
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "rules_apply_audit_persist_failed event_type={EventType} error={Error}.",
                    eventType, ex.GetType().Name);
            }
        });
    }
}
