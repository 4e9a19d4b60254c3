/*
 * Reports database health. The InMemory provider is reported as healthy without querying anything.
 * Otherwise it checks connectivity, counts pending EF Core migrations, then reads the server and
 * TimescaleDB versions with raw SQL. An InvalidOperationException or DbException becomes status
 * "error"; any other exception propagates.
 */
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence;

public sealed record DatabaseHealthResult(
    string Status,
    string? PostgresVersion,
    string? Timescaledb,
    bool MigrationsApplied,
    int PendingMigrationsCount);

public sealed class DatabaseHealthService : IDatabaseHealthService
{
    private readonly GarbebexDbContext _db;

    public DatabaseHealthService(GarbebexDbContext db) => _db = db;

    public async Task<DatabaseHealthResult> CheckAsync(CancellationToken cancellationToken)
    {
        var ct = cancellationToken;

        // El proveedor InMemory no soporta una conexión real; se trata como ok.
        if (_db.Database.ProviderName?.Contains("InMemory", StringComparison.Ordinal) ?? false)
        {
            return new DatabaseHealthResult("ok", null, null, MigrationsApplied: true, PendingMigrationsCount: 0);
        }

        try
        {
            var canConnect = await _db.Database.CanConnectAsync(ct).ConfigureAwait(false);
            if (!canConnect)
            {
                // An unreachable database returns before migrations or versions are queried, so
                // both versions stay null.
                return new DatabaseHealthResult("unreachable", null, null, false, 0);
            }

            var pending = (await _db.Database.GetPendingMigrationsAsync(ct).ConfigureAwait(false)).ToList();
            var migrationsApplied = pending.Count == 0;

            (var version, var timescale) = await ProbeVersionsAsync(ct).ConfigureAwait(false);
            // Pending migrations downgrade the status but still report versions and the pending
            // count.
            var status = migrationsApplied ? "ok" : "pending_migrations";

            return new DatabaseHealthResult(status, version, timescale, migrationsApplied, pending.Count);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Data.Common.DbException)
        {
            return new DatabaseHealthResult("error", null, null, false, 0);
        }
    }

    private async Task<(string? version, string? timescale)> ProbeVersionsAsync(CancellationToken ct)
    {
        var conn = _db.Database.GetDbConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT version()";
        // The connection is opened explicitly so the raw command can run on the context's
        // connection.
        await conn.OpenAsync(ct).ConfigureAwait(false);
        var versionScalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A null or non-string scalar is reported as "unknown" rather than null.
        var version = versionScalar as string ?? "unknown";

        // The same command object is reused; with no timescaledb row the reader yields nothing and
        // timescale stays null.
        cmd.CommandText = "SELECT extname, extversion FROM pg_extension WHERE extname = 'timescaledb'";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        string? timescale = null;
        if (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Combines the extension name and version, separated by a space.
            timescale = reader.GetString(0) + " " + reader.GetString(1);
        }

        return (version, timescale);
    }
}
