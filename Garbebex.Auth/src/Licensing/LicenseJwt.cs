/*
 * Immutable license data: the raw JWT string plus the claims parsed from it.
 */
namespace Garbebex.Auth.Licensing;

public sealed record LicenseJwt(
    string Jwt,
    string Plan,
    string Jti,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> Features,
    int MaxEmpresas);
