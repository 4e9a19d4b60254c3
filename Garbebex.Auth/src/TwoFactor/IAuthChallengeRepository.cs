using Garbebex.Domain.Entities;

namespace Garbebex.Auth.TwoFactor;

/// <summary>
/// Repositorio de auth_challenges.
/// </summary>
public interface IAuthChallengeRepository
{
    /// <summary>
    /// Stores a new two-factor challenge and returns it.
    /// </summary>
    Task<AuthChallenge> CreateAsync(AuthChallenge challenge, CancellationToken cancellationToken);

    Task<AuthChallenge?> FindByIdAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// Only challenges still pending at now for the user.
    /// </summary>
    Task<IReadOnlyList<AuthChallenge>> ListPendingByUserAsync(
        Guid userId,
        DateTimeOffset now,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marca un challenge como approved (atómico via UPDATE - WHERE status pending).
    /// Si la fila fue modificada por otro proceso concurrente, retorna false (carrera).
    /// </summary>
    Task<bool> TryMarkApprovedAsync(
        Guid challengeId,
        Guid signedByDevice,
        string signature,
        DateTimeOffset approvedAt,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marca un challenge como rejected. Mismo patrón atómico de carrera.
    /// </summary>
    Task<bool> TryMarkRejectedAsync(
        Guid challengeId,
        Guid signedByDevice,
        string signature,
        DateTimeOffset rejectedAt,
        CancellationToken cancellationToken);

    /// <summary>
    /// Borrado housekeeping de challenges expirados más viejos que <paramref name="olderThan"/>.
    /// </summary>
    Task<int> DeleteExpiredOlderThanAsync(DateTimeOffset olderThan, CancellationToken cancellationToken);

    /// <summary>
    /// Cuenta los challenges pendientes.
    /// </summary>
    Task<int> CountPendingAsync(DateTimeOffset now, CancellationToken cancellationToken);
}
