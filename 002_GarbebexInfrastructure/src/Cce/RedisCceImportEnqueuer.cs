using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Cce;

// Encola un job de import CCE en la LIST Redis `garbebex:cce:jobs` serializando
// un CceImportJob como JSON.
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
        // Equal dates are allowed, so a single-day range like 2024-03-01..2024-03-01 is a valid
        // job.
        if (periodoInicio > periodoFin)
            throw new ArgumentException("periodoInicio debe ser <= periodoFin");

        ct.ThrowIfCancellationRequested();

        // Redis is looked up at call time rather than injected, so the enqueuer can be constructed
        // without Redis and only fails when a job is actually queued.
        var mux = _services.GetService(typeof(IConnectionMultiplexer)) as IConnectionMultiplexer;
        if (mux is null)
            throw new InvalidOperationException(
                "Redis (IConnectionMultiplexer) no está configurado — no se puede encolar el job CCE.");

        var jobId = Guid.NewGuid();
        var job = new CceImportJob
        {
            JobId = jobId.ToString(),
            EmpresaId = empresaId.ToString(),
            PeriodoInicio = periodoInicio.ToString("yyyy-MM-dd"),
            PeriodoFin = periodoFin.ToString("yyyy-MM-dd"),
        };

        var payload = JsonSerializer.Serialize(job);
        var db = mux.GetDatabase();
        // Jobs are pushed on the left; a consumer popping from the right gets them in FIFO order.
        await db.ListLeftPushAsync(
            "garbebex:cce:jobs",
            (RedisValue)payload,
            flags: CommandFlags.None).ConfigureAwait(false);

        _logger.LogInformation(
            "Encolado import CCE job={JobId} empresa={Empresa} rango={Inicio}..{Fin}",
            jobId, empresaId, periodoInicio, periodoFin);

        return jobId;
    }
}
