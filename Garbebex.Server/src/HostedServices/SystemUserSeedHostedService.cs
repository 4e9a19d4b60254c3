using System;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garbebex.Server.HostedServices;

/// <summary>
/// Asegura que el universal user seed <c>SYSTEM</c> (<c>00000000-0000-0000-0000-000000000001</c>) exista en
/// <c>garbebex_core.users</c>. El <c>RceImportResultConsumer</c> depende de este id; si el seed no existe, la FK falla.
///
/// Idempotente — <c>ON CONFLICT (id) DO NOTHING</c>. Best-effort en startup: fallo no detiene la API.
/// </summary>
public sealed class SystemUserSeedHostedService : IHostedService
{
    private const string SystemUserIdLiteral = "00000000-0000-0000-0000-000000000001";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SystemUserSeedHostedService> _logger;

    public SystemUserSeedHostedService(
        IServiceScopeFactory scopeFactory,
        ILogger<SystemUserSeedHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// This runs during host startup and awaits the database. A slow database delays startup, but
    /// any failure is swallowed.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            // The DbContext is scoped, so a scope is created here because hosted services are
            // singletons.
            var dbContext = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();

            // UUID literal en el SQL — el literal NUNCA se cambia (FK destino). La columna `id` de
            // garbebex_core.users es PK; el `ON CONFLICT (id) DO NOTHING` cubre carreras.
            var sql = $@"INSERT INTO garbebex_core.users (id, email, nombre, role, is_active, created_at)
VALUES ('{SystemUserIdLiteral}', 'system@app.example', 'Garbebex System', 'OWNER', true, now())
ON CONFLICT (id) DO NOTHING;";

            // The SQL contains only constants and no input, so raw execution is used. A return of
            // 1 means the row was inserted, and 0 means the id already existed.
            var affected = await dbContext.Database.ExecuteSqlRawAsync(sql, cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "system user seed idempotente — filas afectadas={Affected} (0 = ya existía)", affected);
        }
        catch (Exception ex)
        {
            // Best-effort: un fallo solo se loguea.
            _logger.LogWarning(ex, "system_user_seed_failed — el RceImportResultConsumer podría fallar");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
