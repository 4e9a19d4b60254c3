/*
 * Fixed error values that pair an error code with a second string; all four use "not_implemented"
 * and differ only in that second string.
 */
namespace Garbebex.Auth.Models;

public sealed record AuthError(string Error, string Story)
{
    public static readonly AuthError NotImplementedLogin = new("not_implemented", "STORY-0014");
    public static readonly AuthError NotImplementedDeviceFlow = new("not_implemented", "STORY-0018");
    public static readonly AuthError NotImplementedOAuthGoogle = new("not_implemented", "STORY-0017");
    public static readonly AuthError NotImplementedOAuthMicrosoft = new("not_implemented", "post-piloto");
}
