using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Sire;

/// <summary>
/// Encola en el lane normal un import RCE de fondo (scheduler), tomando el mismo lock por
/// (empresa, periodo, libro) que el import manual; el consumidor de resultados lo libera con el
/// job id. Si ya hay un import en vuelo no encola y devuelve <see cref="Guid.Empty"/>.
/// </summary>
public sealed class RedisSireImportEnqueuer : ISireImportEnqueuer
{
    private readonly ISireJobQueue _queue;
    private readonly ISireImportLock _lock;
    private readonly ILogger<RedisSireImportEnqueuer> _logger;

    public RedisSireImportEnqueuer(ISireJobQueue queue, ISireImportLock importLock, ILogger<RedisSireImportEnqueuer> logger)
    {
        _queue = queue;
        _lock = importLock;
        _logger = logger;
    }

    public async Task<Guid> EnqueueRceImportAsync(Guid empresaId, string periodo, CancellationToken ct)
    {
        var jobId = Guid.NewGuid();
        var job = new RceImportJob
        {
            Version = RedisKeys.ContractVersion,
            JobId = jobId.ToString(),
            EmpresaId = empresaId.ToString(),
            Periodo = periodo,
        };

        if (!await _lock.TryAcquireAsync(empresaId, periodo, job.Libro, job.JobId, ct).ConfigureAwait(false))
        {
            _logger.LogInformation("Import SIRE en vuelo empresa={Empresa} periodo={Periodo} — no se encola.", empresaId, periodo);
            return Guid.Empty;
        }

        await _queue.EnqueueNormalAsync(job, ct).ConfigureAwait(false);
        _logger.LogInformation("Encolado import SIRE job={JobId} empresa={Empresa} periodo={Periodo}", jobId, empresaId, periodo);
        return jobId;
    }
}
