namespace Garbebex.Auth.OAuth;

/// <summary>
/// Store del <c>state</c> OAuth. <see cref="ConsumeAsync"/> es
/// consume-once: borra al leer (single-use, mitiga replay).
/// Retorna el valor asociado al state o null si no existe / expiró.
/// </summary>
public interface IOAuthStateStore
{
    /// <summary>
    /// Stores the record under state for ttl; after that ConsumeAsync returns null.
    /// </summary>
    Task SaveAsync(string state, OAuthStateRecord record, TimeSpan ttl, CancellationToken cancellationToken);
    /// <summary>
    /// Reading deletes the entry, so a second call with the same state returns null.
    /// </summary>
    Task<OAuthStateRecord?> ConsumeAsync(string state, CancellationToken cancellationToken);
}

