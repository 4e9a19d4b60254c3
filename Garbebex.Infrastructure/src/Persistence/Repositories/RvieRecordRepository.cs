/*
 * Reads RVIE records for one empresa and one PerTributario value through the EF Core context. It
 * returns one untracked page at a time, plus a matching total for paging.
 */
using Garbebex.Auth;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// EF Core-backed <see cref="IRvieRecordRepository"/>.
/// </summary>
public sealed class RvieRecordRepository : IRvieRecordRepository
{
    private readonly GarbebexDbContext _db;

    public RvieRecordRepository(GarbebexDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RvieRecord>> GetByPeriodoAsync(
        Guid empresaId,
        string perTributario,
        int limit,
        int offset,
        CancellationToken cancellationToken)
    {
        // Ordered by FechaEmision and then NumeroComprobante before paging. Offset 0 with limit 20
        // gives the first 20 rows; an offset past the end gives an empty list.
        var rows = await _db.RvieRecords
            .AsNoTracking()
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == perTributario)
            .OrderBy(r => r.FechaEmision)
            .ThenBy(r => r.NumeroComprobante)
            .Skip(offset)
            .Take(limit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows;
    }

    /// <inheritdoc />
    public Task<int> CountByPeriodoAsync(Guid empresaId, string perTributario, CancellationToken cancellationToken)
    {
        // Counts all rows that match the page query's filter, ignoring limit and offset.
        return _db.RvieRecords
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == perTributario)
            .CountAsync(cancellationToken);
    }
}
