/*
 * Reports the auth subsystem's health by combining current configuration values with a live round
 * trip through the JWT service. Build reads the Argon2, JWT and OAuth settings from their options
 * monitors on each call, then runs ProbeJwt, which issues a token for a throwaway session and user
 * and validates it again. The probe result alone decides the status and the key-loaded flag.
 */
using Garbebex.Auth.Crypto;
using Garbebex.Auth.Jwt;
using Garbebex.Auth.OAuth;
using Garbebex.Domain.Entities;
using Garbebex.Server.Endpoints;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.HealthChecks;

/// <summary>
/// Computes the auth health snapshot from the current options and a
/// token issue/validate probe.
/// </summary>
public sealed class AuthHealthCheck
{
    private readonly IOptionsMonitor<Argon2Options> _argon2;
    private readonly IJwtService _jwt;
    private readonly IOptionsMonitor<JwtOptions> _jwtOptions;
    private readonly IOptionsMonitor<GarbebexOauthOptions> _oauthOptions;
    private readonly ILogger<AuthHealthCheck> _logger;

    public AuthHealthCheck(
        IOptionsMonitor<Argon2Options> argon2,
        IJwtService jwt,
        IOptionsMonitor<JwtOptions> jwtOptions,
        IOptionsMonitor<GarbebexOauthOptions> oauthOptions,
        ILogger<AuthHealthCheck> logger)
    {
        _argon2 = argon2 ?? throw new ArgumentNullException(nameof(argon2));
        _jwt = jwt ?? throw new ArgumentNullException(nameof(jwt));
        _jwtOptions = jwtOptions ?? throw new ArgumentNullException(nameof(jwtOptions));
        _oauthOptions = oauthOptions ?? throw new ArgumentNullException(nameof(oauthOptions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public AuthHealth Build()
    {
        // CurrentValue is read on every call, so reloaded options show up on the next Build
        // without a new instance.
        var argon2Snapshot = _argon2.CurrentValue;
        var argon2Health = new Argon2Health(
            argon2Snapshot.MemoryKb,
            argon2Snapshot.Iterations,
            argon2Snapshot.Parallelism);

        var jwtSnapshot = _jwtOptions.CurrentValue;
        // The failure reason is discarded, so any probe failure reports "degraded" and
        // JwtKeyLoaded false alike.
        var (jwtOk, _) = ProbeJwt();

        var oauthSnapshot = _oauthOptions.CurrentValue;
        var oauthHealth = new OAuthHealth(oauthSnapshot.IsConfigured ? "configured" : "not_configured");

        // Status is operational only when the probe token validated. PasswordHasher and
        // JwtAlgorithm are literals, not read from the options, and TwoFactor and Audit are always
        // null here.
        return new AuthHealth(
            Status: jwtOk ? "operational" : "degraded",
            PasswordHasher: "argon2id",
            Argon2: argon2Health,
            JwtAlgorithm: "HS256",
            JwtIssuer: jwtSnapshot.Issuer,
            JwtKeyLoaded: jwtOk,
            OAuth: oauthHealth,
            TwoFactor: null,
            Audit: null);
    }

    /// <summary>
    /// Returns the validator's verdict and failure reason, or false with the exception's type name
    /// when any step throws.
    /// </summary>
    private (bool ok, string error) ProbeJwt()
    {
        try
        {
            var fakeSession = new Session
            {
                UserId = Guid.NewGuid(),
                DeviceKind = "desktop",
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
                SessionTokenHash = string.Empty
            };
            // If the Id property is absent, GetProperty yields null and SetValue throws, which the
            // catch turns into a failed probe.
            typeof(Session).GetProperty("Id")!.SetValue(fakeSession, Guid.NewGuid());

            var fakeUser = new User
            {
                Email = "healthprobe@garbebex.local",
                Nombre = "probe",
                Role = Domain.UserRole.AUXILIARY,
                IsActive = true,
                PasswordHash = null
            };
            typeof(User).GetProperty("Id")!.SetValue(fakeUser, Guid.NewGuid());

            // The same service signs and then validates, so success means both agree under the
            // current key and options.
            var token = _jwt.Issue(fakeSession, fakeUser);
            var validation = _jwt.Validate(token);
            return (validation.IsValid, validation.FailureReason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "auth_health_jwt_probe_failed");
            return (false, ex.GetType().Name);
        }
    }
}
