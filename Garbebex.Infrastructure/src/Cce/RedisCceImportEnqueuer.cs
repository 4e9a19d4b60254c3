/*
 * Enqueues a CCE import for a company and date range. It validates the range, requires a Redis
 * connection from the service provider, records the job's database row as QUEUED, and only then
 * pushes a JSON job onto the Redis jobs list. The database write comes first so the row already
 * exists when a worker pops the job, and the returned id is that row's id, which a repeated
 * request for the same range reuses.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.ArchivoDigital.DropFolder.Internal;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Cce;

// Encola un job de import CCE en la LIST Redis `garbebex:cce:jobs` serializando
// un CceImportJob como JSON, tras dejar su fila de cce_jobs en QUEUED.
public sealed class RedisCceImportEnqueuer : ICceImportEnqueuer
{
    private readonly IServiceProvider _services;
    private readonly ILogger<RedisCceImportEnqueuer> _logger;

    public RedisCceImportEnqueuer(IServiceProvider services, ILogger<RedisCceImportEnqueuer> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task<Guid> EnqueueAsync(Guid empresaId, DateOnly periodoInicio, DateOnly periodoFin, CancellationToken ct)
    {
        if (periodoInicio > periodoFin)
            throw new ArgumentException("periodoInicio debe ser <= periodoFin");

        ct.ThrowIfCancellationRequested();

        // Redis is resolved optionally and checked before any database write, so a missing
        // registration throws without touching cce_jobs.
        var mux = _services.GetService(typeof(IConnectionMultiplexer)) as IConnectionMultiplexer;
        if (mux is null)
            throw new InvalidOperationException(
                "Redis (IConnectionMultiplexer) no está configurado — no se puede encolar el job CCE.");

        var jobId = await MarkQueuedAsync(empresaId, periodoInicio, periodoFin, ct).ConfigureAwait(false);
        // Dates use yyyy-MM-dd with the invariant culture, so the payload does not depend on the
        // machine's locale.
        var job = new CceImportJob
        {
            JobId = jobId.ToString(),
            EmpresaId = empresaId.ToString(),
            PeriodoInicio = periodoInicio.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            PeriodoFin = periodoFin.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };

        var payload = JsonSerializer.Serialize(job);
        var db = mux.GetDatabase();
        // The left push places the payload at the head of the jobs list.
        await db.ListLeftPushAsync(
            CceRedisKeys.Jobs,
            payload,
            flags: CommandFlags.None).ConfigureAwait(false);

        _logger.LogInformation(
            "Encolado import CCE job={JobId} empresa={Empresa} rango={Inicio}..{Fin}",
            jobId, empresaId, periodoInicio, periodoFin);

        return jobId;
    }

    /// <summary>
    /// Writes the range's cce_jobs row as QUEUED before the worker can pop the job. Rows are keyed by
    /// (empresa, range), so a range already on record keeps its row and the job takes that row's id.
    /// </summary>
    private async Task<Guid> MarkQueuedAsync(Guid empresaId, DateOnly periodoInicio, DateOnly periodoFin, CancellationToken ct)
    {
        // A fresh async scope supplies a short-lived DbContext, since this class holds an
        // IServiceProvider rather than a context.
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        await SystemScopeHelper.ApplyAsync(db, ct).ConfigureAwait(false);

        var now = DateTimeOffset.UtcNow;
        var row = await db.CceJobs
            .FirstOrDefaultAsync(j => j.EmpresaId == empresaId && j.PeriodoInicio == periodoInicio && j.PeriodoFin == periodoFin, ct)
            .ConfigureAwait(false);
        // A new row gets a fresh id and CreatedAt. An existing row keeps both, and only Estado and
        // UpdatedAt change, so re-enqueueing a range resets whatever state it had back to QUEUED.
        if (row is null)
        {
            row = new CceJob { Id = Guid.NewGuid(), EmpresaId = empresaId, PeriodoInicio = periodoInicio, PeriodoFin = periodoFin, CreatedAt = now };
            db.CceJobs.Add(row);
        }
        row.Estado = "QUEUED";
        row.UpdatedAt = now;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row.Id;
    }
}
