using System.Net.WebSockets;
using Garbebex.Auth.TwoFactor;
using Garbebex.Auth.TwoFactor.Fcm;
using Garbebex.Domain.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// 2FA / Challenge Response surface (docs/design.md §7):
///   POST /auth/2fa/challenge            - documents
///   POST /auth/2fa/verify               - mobile (after biometric unlock)
///   GET  /auth/2fa/challenges/ws        - mobile long-lived WebSocket push
///   GET  /auth/2fa/challenges/pending   - mobile reconnect catch-up
///   GET  /auth/2fa/challenges/{id}/status - poll fallback
/// All routes are session-gated by <see cref="SessionMiddleware"/>; the
/// audience check on /pending and /ws lets desktops be rejected cleanly
/// instead of receiving an empty list.
/// </summary>
public static class TwoFactorEndpoints
{
    /// <summary>
    /// Route order does not matter here. The {id:guid} constraint keeps "pending" and "ws" from
    /// matching the status route.
    /// </summary>
    public static IEndpointRouteBuilder MapTwoFactorEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/auth/2fa/challenge", CreateChallengeAsync);
        app.MapPost("/auth/2fa/verify", VerifyAsync);
        app.MapGet("/auth/2fa/challenges/ws", ChallengesWebSocketAsync);
        app.MapGet("/auth/2fa/challenges/pending", ListPendingAsync);
        app.MapGet("/auth/2fa/challenges/{id:guid}/status", GetStatusAsync);
        return app;
    }

    public sealed record CreateChallengeRequest(string Operation, object Detail);

    public sealed record VerifyRequest(
        Guid ChallengeId,
        Guid DeviceId,
        bool Approved,
        string Signature,
        bool BiometricUsed,
        long Timestamp);

    private static async Task<IResult> CreateChallengeAsync(
        HttpContext ctx,
        CreateChallengeRequest body,
        TwoFactorService twoFactor,
        ITwoFactorChannel channel,
        IMobileDeviceRepository devices,
        IFcmSender fcm,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        // Body validation runs before the session check, so a malformed request gets a 400 even
        // when no session is attached.
        if (body is null || string.IsNullOrWhiteSpace(body.Operation))
        {
            return Results.Json(new { error = "validation_failed", field = "operation", message = "required" }, statusCode: 400);
        }
        if (!TwoFactorService.AllowedOperations.Contains(body.Operation))
        {
            return Results.Json(new { error = "invalid_operation", allowed = TwoFactorService.AllowedOperations },
                statusCode: 400);
        }

        if (!TryGetSession(ctx, out var session))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }

        // A null Detail is stored as "{}", so the stored DetailJson is always a JSON document that
        // BuildPendingPayload can deserialize and canonicalize later.
        var detailJson = body.Detail is null ? "{}" : System.Text.Json.JsonSerializer.Serialize(body.Detail);
        try
        {
            // The challenge is persisted before anything is pushed, so the broadcast snapshot
            // already contains it.
            var challenge = await twoFactor
                .CreateChallengeAsync(session!.UserId, body.Operation, detailJson, cancellationToken)
                .ConfigureAwait(false);

            // Broadcast on the WebSocket subscriber channel, then fan out via FCM.
            await BroadcastPendingAsync(session.UserId, twoFactor, channel, time, cancellationToken)
                .ConfigureAwait(false);

            var deviceList = await devices.ListByUserAsync(session.UserId, cancellationToken).ConfigureAwait(false);
            // Devices without a push token are skipped. The list may be empty, and it is still
            // passed to the sender.
            var tokens = deviceList
                .Select(d => d.PushToken)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t!)
                .ToList();
            await fcm.SendChallengeAsync(tokens, challenge.Id, challenge.Operation, cancellationToken)
                .ConfigureAwait(false);

            return Results.Json(new
            {
                challengeId = challenge.Id,
                operation = challenge.Operation,
                detail = body.Detail,
                expiresAt = challenge.ExpiresAt,
            }, statusCode: 201);
        }
        catch (ArgumentException ex)
        {
            return Results.Json(new { error = "validation_failed", message = ex.Message }, statusCode: 400);
        }
    }

    private static async Task<IResult> VerifyAsync(
        HttpContext ctx,
        VerifyRequest body,
        TwoFactorService twoFactor,
        ITwoFactorChannel channel,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        if (body is null
            || body.ChallengeId == Guid.Empty
            || body.DeviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(body.Signature))
        {
            return Results.Json(new { error = "validation_failed", message = "challengeId, deviceId, signature required" },
                statusCode: 400);
        }
        if (!TryGetSession(ctx, out var session))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }

        var result = await twoFactor.VerifyChallengeAsync(
            body.ChallengeId, body.DeviceId, body.Approved, body.BiometricUsed, body.Timestamp, body.Signature,
            cancellationToken).ConfigureAwait(false);

        // The snapshot is rebroadcast only on Success. Failed attempts leave the challenge state
        // unchanged, so phones keep their current list.
        if (result is TwoFactor.VerifyChallengeResult.Success)
        {
            // Broadcast the new pending snapshot — the just-resolved challenge
            // is now Approved/Denied so the ListPending JOIN won't return it,
            // and subscribing devices will clear it from their UI.
            await BroadcastPendingAsync(session!.UserId, twoFactor, channel, time, cancellationToken)
                .ConfigureAwait(false);
        }

        // Each verify outcome maps to a distinct error code and HTTP status. Any unrecognised
        // result type falls through to 500.
        return result switch
        {
            TwoFactor.VerifyChallengeResult.Success s
                => Results.Json(new { challengeId = body.ChallengeId, status = s.Status }),
            TwoFactor.VerifyChallengeResult.ChallengeNotFound
                => Results.Json(new { error = "challenge_not_found" }, statusCode: 404),
            TwoFactor.VerifyChallengeResult.ChallengeExpired
                => Results.Json(new { error = "challenge_expired" }, statusCode: 410),
            TwoFactor.VerifyChallengeResult.AlreadyResolved ar
                => Results.Json(new { error = "already_resolved", currentStatus = ar.CurrentStatus }, statusCode: 409),
            TwoFactor.VerifyChallengeResult.DeviceNotFound
                => Results.Json(new { error = "device_not_found" }, statusCode: 404),
            TwoFactor.VerifyChallengeResult.DeviceUserMismatch
                => Results.Json(new { error = "device_user_mismatch" }, statusCode: 401),
            TwoFactor.VerifyChallengeResult.InvalidSignature
                => Results.Json(new { error = "invalid_signature" }, statusCode: 401),
            TwoFactor.VerifyChallengeResult.TimestampOutOfSkew
                => Results.Json(new { error = "timestamp_out_of_skew" }, statusCode: 400),
            TwoFactor.VerifyChallengeResult.BiometricRequired br
                => Results.Json(new { error = "biometric_required", operation = br.Operation }, statusCode: 403),
            _ => Results.Json(new { error = "unexpected" }, statusCode: 500),
        };
    }

    private static async Task<IResult> ListPendingAsync(
        HttpContext ctx,
        TwoFactorService twoFactor,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        if (!TryGetSession(ctx, out var session))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }
        // The comparison is ordinal and exact, so "Mobile" or "mobile " is rejected as the wrong
        // audience.
        if (!string.Equals(session!.DeviceKind, "mobile", StringComparison.Ordinal))
        {
            return Results.Json(new { error = "wrong_audience", message = "endpoint requires mobile session" },
                statusCode: 403);
        }

        var pending = await twoFactor.ListPendingAsync(session.UserId, cancellationToken).ConfigureAwait(false);
        return Results.Json(BuildPendingPayload(pending, time.GetUtcNow()));
    }

    /// <summary>
    /// Shape the pending list for transport. Detail is rehydrated as an object
    /// so the phone does not have to double-decode, and RequiresBiometric is
    /// surfaced per-challenge so the UI can demand a BiometricPrompt before
    /// signing the documents (docs/design.md §7.4).
    /// </summary>
    internal static object[] BuildPendingPayload(
        IReadOnlyList<AuthChallenge> pending,
        DateTimeOffset now)
    {
        return pending
            .Select(c => (object)new
            {
                challengeId = c.Id,
                operation = c.Operation,
                requiresBiometric = TwoFactorService.OperationRequiresBiometric.GetValueOrDefault(c.Operation, false),
                detail = System.Text.Json.JsonSerializer.Deserialize<object>(c.DetailJson),
                // Canonical bytes the phone must sign when responding. Delivered
                // alongside the friendly `detail` so the signed payload cannot
                // diverge from what the server verifies (challenge-response.ts).
                canonicalMessage = ChallengeMessageBuilder.CanonicalizeJson(c.DetailJson),
                expiresAt = c.ExpiresAt,
                secondsRemaining = Math.Max(0, (long)(c.ExpiresAt - now).TotalSeconds),
            })
            .ToArray();
    }

    private static async Task BroadcastPendingAsync(
        Guid userId,
        TwoFactorService twoFactor,
        ITwoFactorChannel channel,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        var pending = await twoFactor.ListPendingAsync(userId, cancellationToken).ConfigureAwait(false);
        // Both time and the pending list are read at broadcast time, so every subscriber gets the
        // same snapshot with the same countdowns.
        var payload = System.Text.Json.JsonSerializer.Serialize(BuildPendingPayload(pending, time.GetUtcNow()));
        await channel.BroadcastAsync(userId, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Long-lived WebSocket for mobile clients. Server pushes a JSON snapshot
    /// of pending challenges immediately after the handshake and again on
    /// every create/verify event for the authenticated user
    /// (ADR-0005). Inbound frames are ignored — the only writer is the
    /// REST verify path — but the loop still observes close frames so the
    /// registration is released promptly on a clean disconnect.
    /// </summary>
    private static async Task ChallengesWebSocketAsync(
        HttpContext ctx,
        TwoFactorService twoFactor,
        ITwoFactorChannel channel,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            await ctx.Response.WriteAsJsonAsync(new { error = "websocket_required" }, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (!TryGetSession(ctx, out var session))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { error = "unauthorized" }, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (!string.Equals(session!.DeviceKind, "mobile", StringComparison.Ordinal))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new
            {
                error = "wrong_audience",
                message = "endpoint requires mobile session",
            }, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The socket is accepted only after every HTTP rejection path has written its JSON error,
        // because a response body cannot be sent once the upgrade happens.
        using var socket = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        // The using declarations dispose in reverse order, so the registration is released before
        // the socket is disposed. A broadcast therefore stops targeting this socket before it goes
        // away.
        using var registration = channel.Register(session.UserId, socket);

        // Initial snapshot. Catches any "missed" pushes for challenges that
        // were created while the phone was off the WS.
        await BroadcastPendingAsync(session.UserId, twoFactor, channel, time, cancellationToken).ConfigureAwait(false);

        // Inbound payloads are discarded. The small buffer only drains frames, and a larger
        // message is simply read in several pieces.
        var buffer = new byte[256];
        try
        {
            // The loop exists to observe the close frame and socket state. Without it the handler
            // would return at once and the registration would be released.
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // CancellationToken.None lets the close handshake complete even when the
                    // request token has already been cancelled.
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None)
                        .ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Client went away / app shutting down — registration disposes.
        }
        catch (WebSocketException)
        {
            // Abrupt close; nothing to recover.
        }
    }

    private static async Task<IResult> GetStatusAsync(
        HttpContext ctx,
        Guid id,
        TwoFactorService twoFactor,
        CancellationToken cancellationToken)
    {
        if (!TryGetSession(ctx, out var session))
        {
            return Results.Json(new { error = "unauthorized" }, statusCode: 401);
        }
        var view = await twoFactor.GetStatusAsync(id, session!.UserId, cancellationToken).ConfigureAwait(false);
        // GetStatusAsync is scoped to the session's user and signals absence with the "not_found"
        // status string rather than null. A challenge owned by another user gets the same 404.
        if (view.Status == "not_found")
        {
            return Results.Json(new { error = "challenge_not_found" }, statusCode: 404);
        }
        return Results.Json(new
        {
            challengeId = view.ChallengeId,
            status = view.Status,
            respondedAt = view.RespondedAt,
        });
    }

    private static bool TryGetSession(HttpContext ctx, out Session? session)
    {
        session = null;
        // The session is read from HttpContext.Items under this key. Anything stored there that is
        // not a Session counts as unauthenticated.
        if (ctx.Items.TryGetValue("garbebex_session", out var raw)
            && raw is Session s)
        {
            session = s;
            return true;
        }
        return false;
    }
}
