using Garbebex.Domain.Registry;

namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Token de licencia para el Registry: el JWT guardado por el LicenseStorage, o <c>""</c> si no hay
/// licencia (el cliente HTTP entonces no manda Authorization).
/// </summary>
public sealed class RealLicenseTokenProvider : ILicenseTokenProvider
{
    private readonly Func<string?> _readStoredJwt;

    public RealLicenseTokenProvider(Func<string?> readStoredJwt) => _readStoredJwt = readStoredJwt;

    public Task<string> GetTokenAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_readStoredJwt() ?? string.Empty);
}
