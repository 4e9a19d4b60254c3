using System.Security.Claims;
using Garbebex.Auth;
using Garbebex.Auth.Jwt;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Server.Relay;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Endpoints auxiliares del flujo de vinculación mobile por QR. Entrega al mobile dos datos:
/// un session JWT efímero y la URL del relay con el machineId de esta instalación.
/// </summary>
public static class MobileBindEndpoints
{
    public static IEndpointRouteBuilder MapMobileBindEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/auth/mobile-bind/qr", MintAsync);
        return app;
    }

    private static async Task<IResult> MintAsync(
        HttpContext ctx,
        ISessionRepository sessions,
        IUserRepository users,
        IJwtService jwt,
        IMachineIdProvider machineIds,
        IOptionsMonitor<JwtOptions> jwtOptions,
        IOptions<RelayOptions> relayOptions,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        var sub = ctx.User.FindFirst("sub")?.Value
                  ?? ctx.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // A missing or non-Guid subject claim is treated the same as an unknown user, with the
        // same 401 body.
        if (!Guid.TryParse(sub, out var userId))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var user = await users.FindByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var opts = jwtOptions.CurrentValue;
        var now = time.GetUtcNow();

        // The hash is left empty here; the session is persisted first so the token can be issued
        // from the stored entity.
        var session = new Session
        {
            UserId = userId,
            DeviceKind = "mobile",
            DeviceName = "Vinculación mobile (token QR efímero)",
            ExpiresAt = now.Add(opts.MobileBindTokenDuration),
            SessionTokenHash = string.Empty,
        };
        var created = await sessions.CreateAsync(session, cancellationToken).ConfigureAwait(false);
        var token = jwt.Issue(created, user);

        // El mobile embebe el machineId en la URL de relay que usará.
        var machineId = await machineIds.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);
        var relayUrl = BuildRelayUrl(relayOptions.Value.ConnectUrl, machineId);

        return Results.Json(new { relayUrl, sessionToken = token });
    }

    internal static string BuildRelayUrl(string connectUrl, string machineId)
    {
        // ConnectUrl es típicamente ws://host:port/connect o wss://host/connect → derivamos http(s)
        // base y apendamos /{machineId}. Si ya está en forma base (sin /connect), también funciona.
        var baseUrl = connectUrl
            .Replace("wss://", "https://", StringComparison.OrdinalIgnoreCase)
            .Replace("ws://", "http://", StringComparison.OrdinalIgnoreCase);
        if (baseUrl.EndsWith("/connect", StringComparison.OrdinalIgnoreCase))
        {
            // Only one trailing "/connect" is removed; the scheme swap above only hits the first
            // matching prefix text anywhere in the string.
            baseUrl = baseUrl[..^"/connect".Length];
        }
        return $"{baseUrl.TrimEnd('/')}/{machineId}";
    }
}
