/*
 * Runs the two browser legs of a Google sign-in that goes through a broker, and ties them together
 * with a server-side state record. The initiate route stores a random state key mapped to a random
 * nonce and the current machine id, then redirects to the broker. The finalize route must receive
 * that same state. It looks the record up and checks the machine id, nonce and state against the
 * broker's token before it finds, links or creates a user and opens a session. Finalize rejects
 * any state the store cannot return, and any record whose saved machine id differs from the
 * current one.
 */
using System.Security.Cryptography;
using Garbebex.Auth.OAuth;
using Garbebex.Domain;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Google OAuth proxied through an external broker. This service NEVER speaks to Google directly:
/// <para>1. <see cref="InitiateRedirectAsync"/> — generates / reads the
/// machineId, mints (state, nonce), persists them via IOAuthStateStore,
/// and 302s the browser to
/// <c>{broker}/auth/oauth/google/initiate?machine_id=…&amp;state=…&amp;nonce=…&amp;return_url=…</c>.</para>
/// <para>2. <see cref="FinalizeAsync"/> — invoked by the user's browser after
/// the broker's callback signs an GARBEBEX-OAUTH-v1 token and 302s
/// back carrying it in the query. We validate the token via
/// GarbebexOauthTokenValidator, consume the state record, run the
/// find-or-link path, and either return JSON or 302 to
/// /desktop/oauth-success?jwt=…</para>
/// </summary>
public static class OAuthEndpoints
{
    /// <summary>
    /// Registers both routes under a shared group prefix but returns the original builder, so
    /// callers keep chaining from the root rather than from the group.
    /// </summary>
    public static IEndpointRouteBuilder MapOAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/auth/oauth/google");
        group.MapGet("/initiate-redirect", InitiateRedirectAsync);
        group.MapGet("/finalize", FinalizeAsync);
        return app;
    }

    private static async Task<IResult> InitiateRedirectAsync(
        HttpContext ctx,
        IOAuthStateStore stateStore,
        IMachineIdProvider machineIds,
        IOptions<GarbebexOauthOptions> options,
        ILogger<OAuthEndpointsLogger> logger,
        CancellationToken cancellationToken)
    {
        var opts = options.Value;
        // When the broker is switched off or has no URL, the request ends with 503 before a
        // machine id is read or any state is stored, and the body names the setting to look at.
        if (opts.BrokerDisabled || string.IsNullOrWhiteSpace(opts.BrokerUrl))
        {
            return TypedResults.Json(
                new { error = "oauth_not_configured", set = "GARBEBEX_OAUTH_BROKER_DISABLED" },
                statusCode: 503);
        }

        // The same provider is queried again in FinalizeAsync and the two values must match
        // exactly, so the id saved here is what ties both legs to one machine.
        var machineId = await machineIds.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);
        // State is the store key and comes back in the query. The nonce stays server-side in the
        // record and is only compared against what the broker's token carries.
        var state = RandomHex32();
        var nonce = RandomHex32();

        var returnUrl = ResolveReturnUrl(opts, machineId);

        // Saved before the redirect so the record exists when the broker sends the browser back;
        // the TTL bounds how long the user can take to finish.
        await stateStore.SaveAsync(state, new OAuthStateRecord(nonce, machineId), opts.StateTtl, cancellationToken)
            .ConfigureAwait(false);

        var brokerInitiateUrl = BuildBrokerInitiateUrl(opts.BrokerUrl, machineId, state, nonce, returnUrl);

        logger.LogInformation("oauth_initiate_redirect machine_id={MachineId} state={State}", machineId, state);
        // With permanent and preserveMethod both false this is a 302, so the browser follows it
        // with a GET.
        return TypedResults.Redirect(brokerInitiateUrl, permanent: false, preserveMethod: false);
    }

    private static async Task<IResult> FinalizeAsync(
        HttpContext ctx,
        IOAuthStateStore stateStore,
        IMachineIdProvider machineIds,
        GarbebexOauthTokenValidator validator,
        IAuthService auth,
        IUserRepository users,
        IOptions<GarbebexOauthOptions> options,
        ILogger<OAuthEndpointsLogger> logger,
        CancellationToken cancellationToken)
    {
        var opts = options.Value;
        var state = ctx.Request.Query["state"].ToString();
        var token = ctx.Request.Query["garbebex_oauth_token"].ToString();
        var error = ctx.Request.Query["garbebex_oauth_error"].ToString();

        // A broker-reported error takes precedence and is echoed back as-is in a 400, even when
        // state or token are also missing.
        if (!string.IsNullOrEmpty(error))
        {
            logger.LogInformation("oauth_finalize_broker_error state={State} error={Error}", state, error);
            return TypedResults.Json(new { error }, statusCode: 400);
        }

        if (string.IsNullOrWhiteSpace(state))
        {
            return TypedResults.Json(new { error = "missing_state" }, statusCode: 400);
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return TypedResults.Json(new { error = "missing_garbebex_oauth_token" }, statusCode: 400);
        }

        // The store is only touched once both state and token are present. A null record ends in
        // invalid_state before any token check.
        var record = await stateStore.ConsumeAsync(state, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            logger.LogInformation("oauth_finalize_state_miss state={State}", state);
            return TypedResults.Json(new { error = "invalid_state" }, statusCode: 400);
        }

        var machineId = await machineIds.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);
        // Ordinal comparison: the machine id saved at initiate must equal the current one
        // character for character, otherwise the response is 400 machine_id_mismatch.
        if (!string.Equals(record.MachineId, machineId, StringComparison.Ordinal))
        {
            logger.LogWarning(
                "oauth_finalize_machine_id_mismatch saved={Saved} actual={Actual}",
                record.MachineId, machineId);
            return TypedResults.Json(new { error = "machine_id_mismatch" }, statusCode: 400);
        }

        // The token is checked against the nonce from the record, the state from the query and the
        // current machine id. A result marked valid but carrying no claims is still rejected.
        var validation = validator.Validate(token, record.Nonce, state, machineId);
        if (!validation.IsValid || validation.Claims is null)
        {
            logger.LogInformation(
                "oauth_finalize_token_invalid reason={Reason}",
                validation.Reason);
            return TypedResults.Json(
                new { error = "invalid_garbebex_oauth_token", reason = validation.Reason },
                statusCode: 400);
        }

        var claims = validation.Claims;

        // Find-or-link.
        var existing = await users.FindByEmailAsync(claims.Email, cancellationToken).ConfigureAwait(false);
        // An existing account matched by the token's email is linked to the OAuth identity; only
        // an unknown email goes through owner signup.
        Domain.Entities.User user;
        if (existing is not null)
        {
            user = await auth.LinkOAuthAsync(existing.Id, claims, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var signup = await auth.SignupOwnerViaOAuthAsync(claims, cancellationToken).ConfigureAwait(false);
            // Only Success yields a user. The invite-only outcome becomes a 403 and any other
            // signup result a 500, so no session is created on those paths.
            switch (signup)
            {
                case OAuthSignupResult.Success ok:
                    user = ok.User;
                    break;
                case OAuthSignupResult.OnlyInvitedUsersCanJoin:
                    // New OAuth signups are referred to the owner.
                    // No auto-create tenant.
                    return TypedResults.Json(
                        new
                        {
                            error = "oauth_not_allowed",
                            reason = "only_invited_users_can_join",
                            ownerContact = "contact_owner",
                        },
                        statusCode: 403);
                default:
                    return TypedResults.Json(new { error = "unexpected" }, statusCode: 500);
            }
        }

        // Reached with a user from either the link branch or the successful signup branch.
        var session = await auth.CreateOAuthSessionAsync(user, cancellationToken)
            .ConfigureAwait(false);

        // The option chooses between returning the session as JSON and redirecting to the desktop
        // success page with the JWT in the query.
        if (opts.ReturnJsonInsteadOfRedirect)
        {
            return TypedResults.Json(new
            {
                jwt = session.Jwt,
                sessionId = session.SessionId,
                expiresAt = session.ExpiresAt,
                user = session.User,
                source = "google",
            }, statusCode: 200);
        }

        // Relative redirect. The JWT is escaped with EscapeDataString so any reserved characters
        // in it stay inside one query value.
        var desktopUrl = "/desktop/oauth-success?jwt=" + Uri.EscapeDataString(session.Jwt);
        return TypedResults.Redirect(desktopUrl, permanent: false, preserveMethod: false);
    }

    private static string ResolveReturnUrl(GarbebexOauthOptions opts, string machineId)
    {
        // A non-blank override replaces the per-machine default entirely. Otherwise the return URL
        // is built by placing the machine id in the host name.
        if (!string.IsNullOrWhiteSpace(opts.LocalReturnUrlOverride))
            return opts.LocalReturnUrlOverride!;

        // Public default: this machine's pinned subdomain.
        return $"https://{machineId}.machines.example/auth/oauth/google/finalize";
    }

    private static string BuildBrokerInitiateUrl(
        string brokerUrl, string machineId, string state, string nonce, string returnUrl)
    {
        // Trailing slashes are trimmed so appending the path never produces a double slash; a
        // broker URL ending in one or two slashes yields the same result as one without.
        var trimmed = brokerUrl.TrimEnd('/');
        var q = new Dictionary<string, string>
        {
            ["machine_id"] = machineId,
            ["state"] = state,
            ["nonce"] = nonce,
            ["return_url"] = returnUrl,
        };
        // Each key and value is escaped separately, so characters such as '&', '=' or '/' inside
        // the return URL cannot split or break the query string.
        var qs = string.Join("&", q.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
        return $"{trimmed}/auth/oauth/google/initiate?{qs}";
    }

    private static string RandomHex32()
    {
        // 16 bytes from the cryptographic generator become 32 hex characters. ToHexString emits
        // uppercase, hence the lowercasing.
        Span<byte> buf = stackalloc byte[16];
        RandomNumberGenerator.Fill(buf);
        return Convert.ToHexString(buf).ToLowerInvariant();
    }
}
