/*
 * Immutable record pairing a Guid client id with a string secret; records compare equal when both
 * values match.
 */
namespace Garbebex.Domain.Services;

public sealed record ApiCredentials(Guid ClientId, string ClientSecret);
