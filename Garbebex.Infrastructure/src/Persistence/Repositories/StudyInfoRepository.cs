/*
 * Reads and writes the single study record stored under Id 1. CreateAsync must run before
 * UpdateAsync, which throws when the row is missing. Both stamp times from the injected
 * TimeProvider.
 */
using Garbebex.Auth;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// Implementación EF Core de <see cref="IStudyInfoRepository"/> sobre
/// <c>garbebex_core.study_info</c>. Toda operación trabaja sobre el row único {Id=1}.
/// </summary>
public sealed class StudyInfoRepository : IStudyInfoRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public StudyInfoRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public Task<StudyInfo?> GetAsync(CancellationToken cancellationToken)
        => _db.Studies.AsNoTracking()
                      .FirstOrDefaultAsync(x => x.Id == 1, cancellationToken);

    /// <inheritdoc />
    public async Task<StudyInfo> CreateAsync(StudyInfo info, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);

        // The caller's object is replaced by a fresh instance. Only Nombre and RucPrincipal are
        // copied, Id is forced to 1, CreatedAt is now and UpdatedAt is null, so anything else the
        // argument carried is ignored. The returned object is not the one passed in.
        info = new StudyInfo
        {
            Id            = 1,
            Nombre        = info.Nombre,
            RucPrincipal  = info.RucPrincipal,
            CreatedAt     = _time.GetUtcNow(),
            UpdatedAt     = null,
        };

        _db.Studies.Add(info);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return info;
    }

    /// <inheritdoc />
    public async Task UpdateAsync(StudyInfo info, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Loaded with tracking, unlike GetAsync, so the assignments below are saved. Only the two
        // data fields and UpdatedAt change, and CreatedAt keeps its stored value.
        var actual = await _db.Studies
            .FirstOrDefaultAsync(x => x.Id == 1, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "study_info aún no existe; usar CreateAsync primero.");

        actual.Nombre       = info.Nombre;
        actual.RucPrincipal = info.RucPrincipal;
        actual.UpdatedAt    = _time.GetUtcNow();

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
