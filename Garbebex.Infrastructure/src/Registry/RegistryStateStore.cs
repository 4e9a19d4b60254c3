using System.Globalization;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Registry;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Implementación de <see cref="IRegistryStateStore"/> sobre <c>system_info</c> (fase 7.15.5.B.3).
///
/// Llaves reservadas:
/// <list type="bullet">
///   <item><c>registry_registered_at</c>: ISO 8601 UTC del último POST /register exitoso.</item>
///   <item><c>registry_last_heartbeat_at</c>: ISO 8601 UTC del último heartbeat (ok o error).</item>
///   <item><c>registry_last_heartbeat_status</c>: <c>"ok"</c> | <c>"error"</c>.</item>
/// </list>
///
/// Las llaves son cortas y en snake_case a propósito: <c>system_info</c> es diagnóstica y la
/// hoja 4.4 congela la lista de llaves. Si en el futuro el equipo QA necesita más granularidad,
/// se añaden más filas sin tocar esto.
///
/// Multi-tenant blindness: <c>system_info</c> está en schema <c>global</c> (ver migración
/// 0729-0730). EF no aplica el filtro <c>tenant_id</c> a esa tabla porque la entidad también
/// es global. No hace falta tocar el query filter.
///
/// Patrón de scope: cada operación crea su propio <c>AsyncServiceScope</c>. El host del
/// <c>RegistryHost</c> está vivo durante toda la app y el <c>GarbebexDbContext</c> es scoped, así que
/// las llamadas exijan scope explícito. Es el mismo patrón que ya usan los servicios singleton
/// del proyecto (p.ej. <c>HashKeywordService</c>).
/// </summary>
public sealed class RegistryStateStore : IRegistryStateStore
{
    /// <summary>
    /// These key strings are the row identities in system_info, so renaming one makes earlier rows
    /// unreadable and leaves them behind as orphans.
    /// </summary>
    private const string KeyRegisteredAt = "registry_registered_at";
    private const string KeyLastHeartbeatAt = "registry_last_heartbeat_at";
    private const string KeyLastHeartbeatStatus = "registry_last_heartbeat_status";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RegistryStateStore> _logger;
    private readonly TimeProvider _timeProvider;

    public RegistryStateStore(
        IServiceScopeFactory scopeFactory,
        ILogger<RegistryStateStore> logger,
        TimeProvider timeProvider)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public async Task<RegistryState> GetAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var ctx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

        // One query loads all three keys. A key with no row comes back as null, so a fresh
        // database reads as never registered and never reported.
        var rows = await ctx.SystemInfo
            .AsNoTracking()
            .Where(e => e.Key == KeyRegisteredAt || e.Key == KeyLastHeartbeatAt || e.Key == KeyLastHeartbeatStatus)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The status is returned exactly as stored, with no check against "ok" or "error".
        return new RegistryState(
            RegisteredAt: ParseTimestamp(rows, KeyRegisteredAt),
            LastHeartbeatAt: ParseTimestamp(rows, KeyLastHeartbeatAt),
            LastHeartbeatStatus: rows.FirstOrDefault(e => e.Key == KeyLastHeartbeatStatus)?.Value);
    }

    /// <inheritdoc />
    public async Task SetRegisteredAsync(DateTimeOffset registeredAt, CancellationToken cancellationToken)
    {
        // El valor se serializa como ISO 8601 round-trip en UTC (sufijo "Z").
        // Usamos formato Roundtrip ("O") porque tiene muy poca pérdida y se puede leer y
        // volcar de nuevo sin "warmth drift".
        await UpsertAsync(KeyRegisteredAt, registeredAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetLastHeartbeatAsync(DateTimeOffset at, string status, CancellationToken cancellationToken)
    {
        // A blank status is rejected before any scope is opened, so a bad call writes nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(status);

        await using var scope = _scopeFactory.CreateAsyncScope();
        var ctx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

        var atIso = at.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

        // Both upserts share one context and are committed by the single SaveChangesAsync below.
        // Timestamp and status are therefore written together, and if the save fails neither one
        // is stored.
        await UpsertInScopeAsync(ctx, KeyLastHeartbeatAt, atIso, cancellationToken).ConfigureAwait(false);
        await UpsertInScopeAsync(ctx, KeyLastHeartbeatStatus, status, cancellationToken).ConfigureAwait(false);
        await ctx.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task UpsertAsync(string key, string value, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var ctx = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

        await UpsertInScopeAsync(ctx, key, value, cancellationToken).ConfigureAwait(false);
        await ctx.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task UpsertInScopeAsync(
        GarbebexDbContext ctx, string key, string value, CancellationToken cancellationToken)
    {
        // This read is tracked (no AsNoTracking), so the assignments in the else branch are
        // detected and saved by SaveChangesAsync.
        var existing = await ctx.SystemInfo.FirstOrDefaultAsync(e => e.Key == key, cancellationToken)
            .ConfigureAwait(false);

        if (existing is null)
        {
            // UpdatedAt comes from the injected TimeProvider, so tests can fix the clock.
            ctx.SystemInfo.Add(new SystemInfoEntry
            {
                Key = key,
                Value = value,
                UpdatedAt = _timeProvider.GetUtcNow(),
            });
        }
        else
        {
            existing.Value = value;
            existing.UpdatedAt = _timeProvider.GetUtcNow();
        }
    }

    /// <summary>
    /// A missing, blank or unparseable value returns null instead of throwing, so a damaged row
    /// reads the same as an absent one.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(IEnumerable<SystemInfoEntry> entries, string key)
    {
        var row = entries.FirstOrDefault(e => e.Key == key);
        if (row is null || string.IsNullOrWhiteSpace(row.Value))
            return null;

        // RoundtripKind preserves the "Z" written by the "O" format, so the value parses back with
        // a zero offset rather than shifting to local time.
        return DateTimeOffset.TryParse(
            row.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : (DateTimeOffset?)null;
    }
}
