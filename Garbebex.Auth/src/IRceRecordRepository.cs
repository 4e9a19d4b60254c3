/*
 * Pages the RCE records of one company and one tax period by limit and offset.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

public interface IRceRecordRepository
{
    Task<IReadOnlyList<RceRecord>> GetByPeriodoAsync(
        Guid empresaId,
        string perTributario,
        int limit,
        int offset,
        CancellationToken cancellationToken);

    /// <summary>
    /// Counts under the same company and period filter as GetByPeriodoAsync, without paging.
    /// </summary>
    Task<int> CountByPeriodoAsync(
        Guid empresaId,
        string perTributario,
        CancellationToken cancellationToken);
}
