/*
 * Keeps one cached row per RUC in the SunatRucCache table through the EF Core context. Reads
 * return a row only while it is not past ExpiresAt. Writes either overwrite the existing row's
 * fields or add a new row. Invalidation deletes the row outright.
 */
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Sunat;

public sealed class SunatRucCacheRepo : ISunatRucCacheRepo
{
    private readonly GarbebexDbContext _db;

    public SunatRucCacheRepo(GarbebexDbContext db) => _db = db;

    public Task<SunatRucCacheEntity?> GetAsync(string ruc, CancellationToken ct)
    {
        // Expiry is filtered in the query itself, so a stale row reads as null even though it
        // stays in the table until the next upsert overwrites it or InvalidateAsync deletes it.
        var now = DateTime.UtcNow;
        return _db.SunatRucCache.FirstOrDefaultAsync(x => x.Ruc == ruc && x.ExpiresAt > now, ct);
    }

    public async Task UpsertAsync(SunatRucCacheEntity entity, CancellationToken ct)
    {
        // This lookup ignores ExpiresAt, so an expired row is updated in place rather than added
        // again as a second row for the same RUC.
        var existing = await _db.SunatRucCache.FirstOrDefaultAsync(x => x.Ruc == entity.Ruc, ct).ConfigureAwait(false);
        if (existing is null)
        {
            _db.SunatRucCache.Add(entity);
        }
        else
        {
            existing.RazonSocial = entity.RazonSocial;
            existing.Estado = entity.Estado;
            existing.Condicion = entity.Condicion;
            existing.TipoContribuyente = entity.TipoContribuyente;
            existing.NombreComercial = entity.NombreComercial;
            existing.FechaInscripcion = entity.FechaInscripcion;
            existing.DomicilioFiscal = entity.DomicilioFiscal;
            existing.FetchedAt = entity.FetchedAt;
            existing.ExpiresAt = entity.ExpiresAt;
        }

        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task InvalidateAsync(string ruc, CancellationToken ct)
    {
        await _db.SunatRucCache
            .Where(x => x.Ruc == ruc)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);
    }
}
