using Garbebex.Domain;

namespace Garbebex.Auth.Models;

/// <summary>
/// Outcome of a login attempt. Success carries the issued JWT and a curated
/// <see cref="UserSummary"/> the client can render before its first authenticated
/// request resolves <c>/me</c>.
/// </summary>
public abstract record LoginResult
{
    /// <summary>
    /// Requires2Fa defaults to false, so callers that omit it produce a success that needs no
    /// second factor.
    /// </summary>
    public static LoginResult Success(
        string jwt,
        Guid sessionId,
        DateTimeOffset expiresAt,
        UserSummary user,
        bool requires2Fa = false)
        => new LoginSuccess(jwt, sessionId, expiresAt, user, requires2Fa);

    /// <summary>
    /// The reason passed here should stay generic, since it does not separate unknown emails from
    /// wrong passwords.
    /// </summary>
    public static LoginResult Failure(string reason) => new LoginFailure(reason);
}

/// <summary>
/// Only this record and LoginFailure derive from LoginResult, so a switch over the two covers every
/// outcome.
/// </summary>
public sealed record LoginSuccess(
    string Jwt,
    Guid SessionId,
    DateTimeOffset ExpiresAt,
    UserSummary User,
    bool Requires2Fa) : LoginResult;

/// <summary>
/// Generic failure (wrong email, wrong password, locked account...) — never
/// surfaces a specific reason that distinguishes "user exists" from "wrong password",
/// so an attacker can't enumerate accounts. Log the reason server-side instead.
/// </summary>
public sealed record LoginFailure(string Reason) : LoginResult;

/// <summary>
/// Curated user summary returned at login so the client doesn't have to fire a
/// second request just to know who is signed in.
/// </summary>
public sealed record UserSummary(
    Guid Id,
    string Email,
    string Nombre,
    UserRole Role,
    DateTimeOffset CreatedAt);
