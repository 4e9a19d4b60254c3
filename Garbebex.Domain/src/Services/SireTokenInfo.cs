namespace Garbebex.Domain.Services;

/// <summary>
/// Cache de credenciales OAuth de SIRE: token, vigencia en segundos y
/// momento en que se obtuvo.
/// </summary>
public sealed record SireTokenInfo(
    string AccessToken,
    int ExpiresInSeconds,
    DateTimeOffset ObtainedAt);
