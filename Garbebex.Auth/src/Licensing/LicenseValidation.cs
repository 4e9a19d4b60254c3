/*
 * Result of local license validation: either valid with a parsed license, or invalid with a
 * reason.
 */
namespace Garbebex.Auth.Licensing;

public sealed record LicenseValidation(bool IsValid, string? Reason, LicenseJwt? License)
{
    public static LicenseValidation Ok(LicenseJwt license) => new(true, null, license);
    public static LicenseValidation Invalid(string reason) => new(false, reason, null);
}
