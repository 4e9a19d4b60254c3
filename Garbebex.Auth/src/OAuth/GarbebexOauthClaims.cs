namespace Garbebex.Auth.OAuth;

/// <summary>Claims of a validated broker sign-in token.</summary>
public sealed record GarbebexOauthClaims(
    string Provider,
    string GoogleSub,
    string Email,
    bool EmailVerified,
    string? Name,
    string? AvatarUrl,
    string Nonce,
    string State,
    string MachineId);
