/*
 * Immutable record of a machine's identity, tunnel URL, local IPs, version, license tier and
 * registration time.
 */
namespace Garbebex.Domain.Registry;

public sealed record RegistrationPayload(
    string MachineId,
    string TunnelUrl,
    IReadOnlyList<string> LocalIps,
    string Version,
    string LicenseTier,
    DateTimeOffset RegisteredAt);
