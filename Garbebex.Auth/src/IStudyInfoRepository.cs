using Garbebex.Domain.Entities;

namespace Garbebex.Auth;

/// <summary>
/// Holds one global row; GetAsync returns null until CreateAsync has run.
/// </summary>
public interface IStudyInfoRepository
{
    Task<StudyInfo?> GetAsync(CancellationToken cancellationToken);

    /// <summary>Crea la fila global si aún no existe.</summary>
    Task<StudyInfo> CreateAsync(StudyInfo info, CancellationToken cancellationToken);

    /// <summary>
    /// Overwrites the global row, so call it only after CreateAsync has created it.
    /// </summary>
    Task UpdateAsync(StudyInfo info, CancellationToken cancellationToken);
}
