/*
 * Closed set of OAuth signup outcomes: a successful user with a study name, or rejection because
 * only invited users may join.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth.OAuth;

public abstract record OAuthSignupResult
{
    /// <summary>
    /// With private protected, only types in this assembly can derive from this record.
    /// </summary>
    private protected OAuthSignupResult()
    {
    }

    public sealed record Success(User User, string StudyName) : OAuthSignupResult;

    public sealed record OnlyInvitedUsersCanJoin : OAuthSignupResult;
}
