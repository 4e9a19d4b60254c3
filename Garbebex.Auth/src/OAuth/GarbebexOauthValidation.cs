/*
 * Outcome of token validation: Ok carries claims with no reason, and Invalid carries a reason code
 * with no claims.
 */
namespace Garbebex.Auth.OAuth;

public sealed record GarbebexOauthValidation(bool IsValid, GarbebexOauthClaims? Claims, string? Reason)
{
    public static GarbebexOauthValidation Ok(GarbebexOauthClaims claims) => new(true, claims, null);

    public static GarbebexOauthValidation Invalid(string reason) => new(false, null, reason);
}
