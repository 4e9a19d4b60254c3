namespace Garbebex.Auth.Audit;

/// <summary>
/// Contexto de auditoría por request: IP y User-Agent del llamador.
/// </summary>
public interface IAuditContext
{
    string? IpAddress { get; }

    string? UserAgent { get; }

    /// <summary>
    /// Sets the caller's IP and User-Agent for the current request; both may be null.
    /// </summary>
    void Capture(string? ipAddress, string? userAgent);
}
