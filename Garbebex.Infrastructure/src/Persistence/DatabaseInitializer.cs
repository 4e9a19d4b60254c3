using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Garbebex.Infrastructure.DependencyInjection;

namespace Garbebex.Infrastructure.Persistence;

/// <summary>
/// HostedService que aplica EF Core migrations al arranque del server.
///
/// <para><b>Diseño</b></para>
/// <list type="bullet">
///   <item>
///     <description>
///     Usa <see cref="MigrationConnectionString"/> en vez de la connection del
///     <see cref="GarbebexDbContext"/> canónico. Las migrations necesitan crear
///     tablas, por eso van con la connection de migración.
///     </description>
///   </item>
///   <item>
///     <description>
///     Retry con backoff exponencial (1s, 2s, 4s, 8s) para sobrevivir el
///     race con Postgres aún calentando en un cold start.
///     5 intentos máximo; al agotar lanza la excepción para que el server
///     aborte (mejor fallar al boot que servir con schema desfasado).
///     </description>
///   </item>
///   <item>
///     <description>
///     Switch <c>GARBEBEX_AUTO_MIGRATE=false</c> (o <c>Garbebex:AutoMigrate</c> en la
///     configuración) como escape hatch para entornos donde las migrations se
///     aplican manualmente.
///     </description>
///   </item>
///   <item>
///     <description>
///     Provider InMemory (tests unitarios que pisan el DbContext con InMemory)
///     usa EnsureCreated en lugar de Migrate — MigrateAsync throwea
///     InvalidOperationException contra InMemory.
///     </description>
///   </item>
/// </list>
/// </summary>
public sealed class DatabaseInitializer : IHostedService
{
    /// <summary>
    /// Five attempts give four waits between them: 1s, 2s, 4s and 8s, about 15s in total before
    /// startup fails.
    /// </summary>
    private const int MaxAttempts = 5;

    private readonly IServiceProvider _services;
    private readonly ILogger<DatabaseInitializer> _logger;
    private readonly IConfiguration _configuration;
    private readonly MigrationConnectionString _migrationConnectionString;

    public DatabaseInitializer(
        IServiceProvider services,
        ILogger<DatabaseInitializer> logger,
        IConfiguration configuration,
        MigrationConnectionString migrationConnectionString)
    {
        _services = services;
        _logger = logger;
        _configuration = configuration;
        _migrationConnectionString = migrationConnectionString;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The scope and the context it resolves live only for this call, so the context is
        // disposed once startup work is done.
        await using var scope = _services.CreateAsyncScope();
        var canonical = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

        // With InMemory there is no migration connection worth using, so the context from DI is
        // used directly.
        if (IsInMemoryProvider(canonical))
        {
            // Tests unitarios con InMemory provider — no hay schema real con el
            // que migrar, sólo EnsureCreated.
            await RunAsync(canonical, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Para migrations usamos un DbContext con la connection de migración
        // para que tenga privilegios DDL. Construimos una instancia dedicada.
        var adminOptions = new DbContextOptionsBuilder<GarbebexDbContext>()
            .UseNpgsql(_migrationConnectionString.Value, GarbebexDbContext.ConfigureNpgsqlMigrations)
            .Options;

        // This context is built outside DI, so disposing it is this method's job. It uses the
        // migration connection and the same Npgsql migration options as design time.
        await using var adminContext = new GarbebexDbContext(adminOptions);
        await RunAsync(adminContext, cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync(GarbebexDbContext db, CancellationToken cancellationToken)
    {
        // Checked before the provider test, so with the switch off even InMemory skips
        // EnsureCreated.
        var autoMigrate = ResolveAutoMigrate();
        if (!autoMigrate)
        {
            // Operador eligió el escape hatch — log informativo y termina.
            _logger.LogWarning(
                "GARBEBEX_AUTO_MIGRATE=false — saltando aplicación automática de migraciones. " +
                "Las migraciones deben aplicarse manualmente con 'dotnet ef database update'.");

            // Any error here is logged and not thrown, so turning off auto-migration never blocks
            // startup, even when the database can't be reached.
            await LogPendingAsync(db, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Checked again because the InMemory context from StartAsync also comes through here.
        if (IsInMemoryProvider(db))
        {
            _logger.LogDebug("Provider InMemory detectado — usando EnsureCreated en lugar de migraciones.");
            await db.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await ApplyMigrationsWithRetryAsync(db, cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// A null ProviderName counts as not InMemory.
    /// </summary>
    private static bool IsInMemoryProvider(GarbebexDbContext db) =>
        db.Database.ProviderName?.Contains("InMemory", StringComparison.Ordinal) == true;

    private bool ResolveAutoMigrate()
    {
        // The environment variable wins over configuration. If it is set but empty, `??` does not
        // fall back to configuration, and the empty value leads to the default of on.
        var env = Environment.GetEnvironmentVariable("GARBEBEX_AUTO_MIGRATE")
            ?? _configuration["Garbebex:AutoMigrate"];
        if (string.IsNullOrWhiteSpace(env))
        {
            return true; // default ON: server first-run schema bootstrap
        }
        // Only "false", in any case, turns this off. Values such as "0" or "no" leave it on.
        return !env.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private async Task LogPendingAsync(GarbebexDbContext db, CancellationToken ct)
    {
        try
        {
            // The query happens inside the try, so an unreachable database is only logged.
            var pending = (await db.Database.GetPendingMigrationsAsync(ct).ConfigureAwait(false)).ToList();
            if (pending.Count == 0)
            {
                _logger.LogInformation("No hay migraciones pendientes.");
            }
            else
            {
                _logger.LogWarning(
                    "Migraciones pendientes ({Count}): {Pending}",
                    pending.Count, string.Join(", ", pending));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbException)
        {
            _logger.LogWarning(ex, "No se pudieron listar migraciones pendientes (¿BD inalcanzable?).");
        }
    }

    private async Task ApplyMigrationsWithRetryAsync(GarbebexDbContext db, CancellationToken ct)
    {
        // Backoff exponencial: 1s, 2s, 4s, 8s → total ~15s de espera antes de fallar.
        var delay = TimeSpan.FromSeconds(1);
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // Listing pending migrations also sits inside the try. A database that isn't ready
                // yet fails here and gets retried, and when nothing is pending MigrateAsync is
                // never called.
                var pending = (await db.Database.GetPendingMigrationsAsync(ct).ConfigureAwait(false)).ToList();
                if (pending.Count == 0)
                {
                    _logger.LogInformation("Sin migraciones pendientes — schema ya está al día.");
                    return;
                }

                _logger.LogInformation(
                    "Aplicando {Count} migración(es) pendiente(s): {Pending}",
                    pending.Count, string.Join(", ", pending));

                await db.Database.MigrateAsync(ct).ConfigureAwait(false);

                _logger.LogInformation("Migraciones aplicadas correctamente.");
                return;
            }
            catch (Exception ex) when (ex is DbException or InvalidOperationException)
            {
                // The last failure is rethrown, so StartAsync faults and the host stops instead of
                // serving with an old schema.
                if (attempt == MaxAttempts)
                {
                    _logger.LogError(
                        ex,
                        "Falló la aplicación de migraciones tras {Attempts} intentos. " +
                        "Abortando arranque del server.",
                        MaxAttempts);
                    throw;
                }

                _logger.LogWarning(
                    "Intento {Attempt}/{Max} de aplicar migraciones falló: {Message}. " +
                    "Reintentando en {Delay}s.",
                    attempt, MaxAttempts, ex.Message, delay.TotalSeconds);

                // If startup is cancelled during the wait, Task.Delay throws. The filter above
                // doesn't catch that, so it ends the loop.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                // Each wait doubles, capped at 16s. With five attempts the waits only reach 8s, so
                // the cap matters only if MaxAttempts goes up.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 16));
            }
        }
    }
}
