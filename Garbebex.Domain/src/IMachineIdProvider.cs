/*
 * Contract for a machine identifier string, generated when none exists yet.
 */
namespace Garbebex.Domain;

public interface IMachineIdProvider
{
    Task<string> GetOrGenerateAsync(CancellationToken cancellationToken);
}
