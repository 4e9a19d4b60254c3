namespace Garbebex.Desktop.Services;

/// <summary>
/// Persists the admin JWT across app restarts.
/// </summary>
public interface ISessionStore
{
    /// <summary>
    /// Stores the token so a restart keeps the session.
    /// </summary>
    void SaveJwt(string jwt);

    /// <returns>Stored JWT or <c>null</c> if no session was stored.</returns>
    string? LoadJwt();

    /// <summary>
    /// Removes the stored token, so LoadJwt then returns null.
    /// </summary>
    void Clear();
}
