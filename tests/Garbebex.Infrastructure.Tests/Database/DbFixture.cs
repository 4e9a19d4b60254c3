/*
 * Shared database setup for every class in the db collection. Before any of them runs, the schema
 * and the migration history are dropped as the migrator role. DatabaseInitializer is then started
 * against the empty database, so it applies the migrations itself. Tests connect as the migrator
 * or as the app role. AppAsync sets a user scope before handing out a context, and the helpers
 * create users, RUCs and empresas through the real repositories, so rows obey the same visibility
 * rules as in the program.
 */
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Persistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using static Garbebex.Infrastructure.DependencyInjection;

namespace Garbebex.Infrastructure.Tests.Database;

/// <summary>
/// Names the collection that test classes join with Collection("db"); they share one fixture
/// instance, and xUnit does not run them in parallel with each other.
/// </summary>
[CollectionDefinition("db")]
public sealed class DbCollection : ICollectionFixture<DbFixture>;

/// <summary>
/// The local PostgreSQL of scripts/db-setup.sh: the schema is dropped and the server's
/// <see cref="DatabaseInitializer"/> migrates the empty database once for the whole collection.
/// </summary>
public sealed class DbFixture : IAsyncLifetime
{
    /// <summary>
    /// Both roles connect to the same test database; only the user differs.
    /// </summary>
    private const string Server = "Host=127.0.0.1;Port=5432;Database=garbebex_test;";
    public const string Migrator = Server + "Username=garbebex_migrator;Password=garbebex_migrator";
    public const string App = Server + "Username=garbebex_app;Password=garbebex_app";

    /// <summary>
    /// Plain context with no user scope. It passes the same migrations configuration the
    /// initializer's context uses.
    /// </summary>
    public static GarbebexDbContext Context(string connectionString) => new(new DbContextOptionsBuilder<GarbebexDbContext>()
        .UseNpgsql(connectionString, GarbebexDbContext.ConfigureNpgsqlMigrations).Options);

    /// <summary>App-role context scoped to the user, as EmpresaScopeMiddleware does per request.</summary>
    public static async Task<GarbebexDbContext> AppAsync(Guid? userId)
    {
        var db = Context(App);
        // The scope is set before the context is returned, so every query the caller runs sees
        // rows as that user. A null user gives an unscoped context.
        await db.WithUserScopeAsync(userId, default);
        return db;
    }

    public static async Task ExecAsMigratorAsync(string sql, params NpgsqlParameter[] parameters)
    {
        // Opens its own connection as the migrator, so statements here run with that role's
        // rights, not the app role's.
        await using var conn = new NpgsqlConnection(Migrator);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddRange(parameters);
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<Guid> NewUserAsync(UserRole role)
    {
        await using var db = Context(App);
        // A fresh GUID in the address keeps emails unique across all tests sharing the database.
        var user = new User { Email = $"{Guid.NewGuid():N}@estudio.pe", Nombre = "Prueba", Role = role, PasswordHash = "h" };
        return (await new UserRepository(db, TimeProvider.System).CreateAsync(user, default)).Id;
    }

    /// <summary>
    /// NextInt64's upper bound is exclusive, so the result always has eleven digits. Drawing at
    /// random makes a clash on the unique RUC unlikely across tests.
    /// </summary>
    public static string NewRuc() => Random.Shared.NextInt64(10_000_000_000, 99_999_999_999).ToString();

    public static async Task<Guid> NewEmpresaAsync(Guid ownerId)
    {
        // Created under the owner's scope, so the insert is made as that owner.
        await using var db = await AppAsync(ownerId);
        var empresa = new Empresa { OwnerUserId = ownerId, Ruc = NewRuc(), RazonSocial = "Cliente SAC" };
        return (await new EmpresaRepository(db, TimeProvider.System).CreateAsync(empresa, default)).Id;
    }

    public async Task InitializeAsync()
    {
        // Dropping the EF history table as well as the schema matters. If the history table
        // stayed, the initializer would treat the migrations as already applied and leave the
        // empty schema untouched.
        await ExecAsMigratorAsync("""DROP SCHEMA IF EXISTS garbebex_core CASCADE; DROP TABLE IF EXISTS public."__EFMigrationsHistory";""");
        // The initializer's container registers the context on the app role, while the migrator
        // connection string is passed separately for applying migrations.
        await using var services = new ServiceCollection()
            .AddDbContext<GarbebexDbContext>(o => o.UseNpgsql(App, GarbebexDbContext.ConfigureNpgsqlMigrations))
            .BuildServiceProvider();
        await new DatabaseInitializer(services, NullLogger<DatabaseInitializer>.Instance, new ConfigurationBuilder().Build(),
            new MigrationConnectionString(Migrator)).StartAsync(default);
    }

    /// <summary>
    /// Nothing is torn down; the next run's InitializeAsync drops the schema anyway.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;
}
