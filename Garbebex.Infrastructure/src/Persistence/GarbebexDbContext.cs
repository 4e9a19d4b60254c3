/*
 * EF Core context for the Garbebex schema that exposes one DbSet per entity and carries the
 * PostgreSQL per-request user scope. WithUserScopeAsync opens the context's connection and stores
 * the user id in the session setting garbebex.user_id through set_config. ResetUserScopeAsync
 * clears that setting afterwards, but only if that connection is still open. Both methods do
 * nothing unless the provider is Npgsql.
 */
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Garbebex.Infrastructure.Persistence;

public sealed partial class GarbebexDbContext : DbContext
{
    /// <summary>Esquema dedicado del runtime.</summary>
    public const string SchemaName = "garbebex_core";

    /// <summary>Tabla de historial de migraciones (scoped al schema <see cref="SchemaName"/>).</summary>
    public const string MigrationsHistoryTable = "__ef_migrations_history";

    /// <summary>
    /// The options arrive already built, so provider and connection choice live with whoever
    /// registers the context.
    /// </summary>
    public GarbebexDbContext(DbContextOptions<GarbebexDbContext> options) : base(options) { }

    /// <summary>
    /// This is meant to be passed into the UseNpgsql options callback so the migrations history
    /// lives inside garbebex_core with the other tables.
    /// </summary>
    public static void ConfigureNpgsqlMigrations(NpgsqlDbContextOptionsBuilder npgsql)
    {
        npgsql.MigrationsHistoryTable(MigrationsHistoryTable, SchemaName);
    }

    public DbSet<SystemInfoEntry> SystemInfo => Set<SystemInfoEntry>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<MobileDevice> MobileDevices => Set<MobileDevice>();
    public DbSet<StudyInfo> Studies => Set<StudyInfo>();
    public DbSet<License> Licenses => Set<License>();

    public DbSet<AuthChallenge> AuthChallenges => Set<AuthChallenge>();
    public DbSet<AuthEvent> AuthEvents => Set<AuthEvent>();

    public DbSet<Empresa> Empresas => Set<Empresa>();
    public DbSet<UserEmpresaAccess> UserEmpresaAccesses => Set<UserEmpresaAccess>();

    public DbSet<SolCredential> SolCredentials => Set<SolCredential>();
    public DbSet<SolEvent> SolEvents => Set<SolEvent>();
    public DbSet<VaultConfig> VaultConfigs => Set<VaultConfig>();
    public DbSet<FiscalizacionLogEntry> FiscalizacionLog => Set<FiscalizacionLogEntry>();
    public DbSet<VaultUnlockChallenge> VaultUnlockChallenges => Set<VaultUnlockChallenge>();

    public DbSet<SireJob> SireJobs => Set<SireJob>();

    public DbSet<RceImportLog> RceImportLogs => Set<RceImportLog>();
    public DbSet<RceRecord> RceRecords => Set<RceRecord>();

    public DbSet<RvieImportLog> RvieImportLogs => Set<RvieImportLog>();
    public DbSet<RvieRecord> RvieRecords => Set<RvieRecord>();

    public DbSet<SunatNotification> SunatNotifications => Set<SunatNotification>();

    public DbSet<SunafilRegistro> SunafilRegistros => Set<SunafilRegistro>();

    /// <summary>
    /// This entity type lives in the Infrastructure Sunat namespace rather than Domain.Entities,
    /// hence the fully qualified name.
    /// </summary>
    public DbSet<Garbebex.Infrastructure.Sunat.SunatRucCacheEntity> SunatRucCache => Set<Garbebex.Infrastructure.Sunat.SunatRucCacheEntity>();

    public DbSet<CceJob>       CceJobs       => Set<CceJob>();
    public DbSet<CceImportLog> CceImportLogs => Set<CceImportLog>();

    public DbSet<XmlDocument> XmlDocuments => Set<XmlDocument>();
    public DbSet<XmlEvent> XmlEvents => Set<XmlEvent>();

    public DbSet<Preliquidacion>      Preliquidaciones       => Set<Preliquidacion>();
    public DbSet<PreliquidacionEvent> PreliquidacionEvents   => Set<PreliquidacionEvent>();
    public DbSet<PreliquidacionCasilla> PreliquidacionCasillas => Set<PreliquidacionCasilla>();

    /// <summary>
    /// Set garbebex.user_id scoping para RLS policies.
    /// Debe llamarse al inicio de cada request autenticado.
    /// Si userId == null, setea garbebex.user_id = ''.
    /// </summary>
    public async Task WithUserScopeAsync(Guid? userId, CancellationToken ct)
    {
        // A null ProviderName makes the comparison null != true, so unknown providers also return
        // early; "Npgsql.EntityFrameworkCore.PostgreSQL" passes.
        if (Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) != true)
            return;  // no-op en SQLite/InMemory

        var conn = Database.GetDbConnection();
        // Opening explicitly makes EF keep this connection open for later queries, so the session
        // setting stays on the connection those queries use.
        if (conn.State != System.Data.ConnectionState.Open)
            await Database.OpenConnectionAsync(ct).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // A null user becomes an empty string; a Guid becomes its lowercase hyphenated form, e.g.
        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
        var userIdStr = userId?.ToString() ?? string.Empty;
        // The false third argument makes the setting session-wide rather than transaction-local,
        // so it outlives the current transaction until changed.
        cmd.CommandText = "SELECT set_config('garbebex.user_id', @uid, false);";
        // The id travels as a parameter instead of being spliced into the SQL text.
        var p = cmd.CreateParameter(); p.ParameterName = "@uid"; p.Value = userIdStr;
        cmd.Parameters.Add(p);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reset garbebex.user_id al final del request (cleanup defensivo).
    /// </summary>
    public async Task ResetUserScopeAsync(CancellationToken ct)
    {
        if (Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) != true)
            return;

        var conn = Database.GetDbConnection();
        // A closed connection holds no setting to clear, so opening a new one here would achieve
        // nothing.
        if (conn.State != System.Data.ConnectionState.Open)
            return;

        await using var cmd = conn.CreateCommand();
        // The empty literal matches what WithUserScopeAsync writes for a null user.
        cmd.CommandText = "SELECT set_config('garbebex.user_id', '', false);";
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
