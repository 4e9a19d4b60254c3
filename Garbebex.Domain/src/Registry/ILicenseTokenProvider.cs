/*
 * Contract that asynchronously returns a license token string, honoring cancellation.
 */
namespace Garbebex.Domain.Registry;

public interface ILicenseTokenProvider
{
    Task<string> GetTokenAsync(CancellationToken cancellationToken);
}
