/*
 * Maps the vault HTTP API onto minimal-API routes: a public status read, owner-only init, reseal
 * and unlock routes, and two diagnostic routes that are added only when the host environment is
 * Development. Every handler except the status read first calls TryRequireOwner, which turns the
 * caller's "sub" and "role" claims into an owner id or a ready 401/403 result. It then calls
 * ISolVault or IVaultUnlockService and turns each known vault exception into a JSON body with an
 * "error" code and a fixed status code. Any other exception is logged with the owner id and
 * becomes a 500 "internal". The TPM unlock takes two calls: challenge creates a challenge for a
 * device, and verify sends a base64 signature for that challenge id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Auth.Endpoints;
using Garbebex.Auth.Models.Vault;
using Garbebex.Auth.Vault;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Endpoints;

public static class VaultEndpoints
{
    /// <summary>
    /// Routes are fixed when this runs, so outside Development the diag and lock routes are never
    /// registered and cannot be reached at all. Returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapVaultEndpoints(this IEndpointRouteBuilder app)
    {
        // Public — no login required (board must read status before init)
        app.MapGet("/vault/status", GetStatusAsync);

        // POST /vault/init — OWNER only (D3)
        app.MapPost("/vault/init", InitAsync);

        // POST /vault/init/reseal — OWNER only (D2, reseal rotation del OWNER_BOUND bajo TPM_BOUND)
        app.MapPost("/vault/init/reseal", ResealAsync);

        // POST /vault/unlock/passphrase — OWNER only (D2, fallback OWNER_BOUND)
        app.MapPost("/vault/unlock/passphrase", UnlockPassphraseAsync);

        // POST /vault/unlock/challenge  — OWNER only (D3 TPM escape hatch)
        app.MapPost("/vault/unlock/challenge", UnlockChallengeAsync);

        // POST /vault/unlock/verify — OWNER only (D3 TPM escape hatch)
        app.MapPost("/vault/unlock/verify", UnlockVerifyAsync);

        // POST /vault/diag/test-use and POST /admin/vault/lock — OWNER only,
        // Development environment ONLY.
        if (app.ServiceProvider.GetService(typeof(IHostEnvironment)) is IHostEnvironment environmentForDiag
            && environmentForDiag.IsDevelopment())
        {
            // The environment is fetched with GetService, so a provider with no IHostEnvironment
            // registered skips these two routes instead of throwing.
            app.MapPost("/vault/diag/test-use", TestUseAsync);
            app.MapPost("/admin/vault/lock", AdminLockAsync);
        }

        return app;
    }

    // ----- handlers -----

    private static async Task<IResult> GetStatusAsync(
        IVaultStatusProvider provider,
        CancellationToken cancellationToken)
    {
        // There is no owner check and no try/catch here, so any exception from the provider goes
        // to the framework's own error handling.
        var result = await provider.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        return Results.Ok(result);
    }

    private static async Task<IResult> InitAsync(
        HttpContext httpCtx,
        VaultInitRequest body,
        ISolVault solVault,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // A logger is created per request, with a category named after the route; only the
        // catch-all branch uses it.
        var logger = loggerFactory.CreateLogger("VaultEndpoints.Init");

        // When TryRequireOwner returns false it always sets authProblem, which is why the
        // null-forgiving operator is safe to use here.
        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        try
        {
            await solVault.InitializeAsync(body.OwnerSecret, body.RecoveryPassphrase, cancellationToken)
                .ConfigureAwait(false);

            // REQ-1.1 + REQ-4.1: 201 Created.
            var resp = new VaultInitResponse("ok", 1, DateTimeOffset.UtcNow);
            // The version 1 and the timestamp are built at response time, not read back from the
            // vault.
            return Results.Json(resp, statusCode: StatusCodes.Status201Created);
        }
        catch (VaultAlreadyInitializedException)
        {
            // A second init is refused with 409 instead of overwriting the existing vault.
            return Results.Json(new { error = "already_initialized" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (WeakPassphraseException ex)
        {
            // The exception's Reason is sent to the client so the caller can see why the
            // passphrase was rejected.
            return Results.Json(new { error = "weak_passphrase", reason = ex.Reason }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            // ownerId is always a real id here, because the auth check returned earlier on
            // failure.
            logger.LogError(ex, "vault_init_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// POST /vault/init/reseal — OWNER only. Replaces the recovery passphrase
    /// for the OWNER_BOUND slot using the owner secret and a new recovery
    /// passphrase.
    ///
    /// Returns 200 { "status": "ok" } on success, 409 not_initialized when the
    /// vault was never initialized, 401 incorrect_secrets when the secrets do
    /// not match, and 409 tpm_unavailable when the TPM cannot be used.
    /// </summary>
    private static async Task<IResult> ResealAsync(
        HttpContext httpCtx,
        VaultResealRequest body,
        ISolVault solVault,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // Same shape as InitAsync: owner check, one vault call, then mapping exceptions to status
        // codes.
        var logger = loggerFactory.CreateLogger("VaultEndpoints.Reseal");

        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        try
        {
            await solVault.ResealAsync(body.OwnerSecret, body.RecoveryPassphrase, cancellationToken)
                .ConfigureAwait(false);
            return Results.Ok(new VaultResealResponse("ok"));
        }
        catch (VaultNotInitializedException)
        {
            return Results.Json(new { error = "not_initialized" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (IncorrectRecoveryPassphraseException)
        {
            // This route reports incorrect_secrets, not the incorrect_passphrase used by the
            // unlock route, so the response does not say which of the two secrets failed.
            return Results.Json(new { error = "incorrect_secrets" }, statusCode: StatusCodes.Status401Unauthorized);
        }
        catch (TpmUnavailableForResealException ex)
        {
            // The TPM status carried by the exception is echoed to the client as tpm_status.
            return Results.Json(new { error = "tpm_unavailable", tpm_status = ex.TpmStatus }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "vault_reseal_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// POST /vault/diag/test-use — OWNER only. Round-trips the
    /// <c>VALIDATE_RUC</c> operation via
    /// <see cref="ISolVault.UseAsync{TResult}"/> to confirm the
    /// decrypt-on-use path works end-to-end. Returns SHA-256 hex of the
    /// cleartext as <c>decrypted_match</c> —
    /// the endpoint NEVER returns the cleartext itself.
    ///
    /// Dev/testing-only diagnostic; not a production feature. Mapped only in
    /// the Development environment.
    /// </summary>
    private static async Task<IResult> TestUseAsync(
        HttpContext httpCtx,
        VaultDiagTestUseRequest body,
        ISolVault solVault,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // The diagnostic logger category is separate, so its failures can be told apart from real
        // unlock failures in logs.
        var logger = loggerFactory.CreateLogger("VaultEndpoints.DiagTestUse");

        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        try
        {
            // The callback receives the decrypted credential and turns it into SHA-256 of its
            // UTF-8 bytes as 64 uppercase hex characters. Only that hash leaves the callback.
            var sha = await solVault.UseAsync<string>(
                body.EmpresaId,
                "VALIDATE_RUC",
                (clave, ct) => Task.FromResult(System.Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(clave)))),
                cancellationToken).ConfigureAwait(false);

            return Results.Ok(new VaultDiagTestUseResponse(sha));
        }
        catch (VaultLockedException)
        {
            // UseAsync needs an unlocked vault; the caller must first unlock through the
            // passphrase route or the challenge/verify pair.
            return Results.Json(new { error = "vault_locked" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (UnknownSolOperationException ex)
        {
            // The exception's list of allowed operation names is returned, so the client can see
            // valid values.
            return Results.Json(new { error = "unknown_sol_operation", allowed_operations = ex.AllowedOperations },
                statusCode: StatusCodes.Status400BadRequest);
        }
        catch (SolCredentialNotFoundException ex)
        {
            // No stored credential for the requested empresa gives 404, with that empresa id
            // echoed back.
            return Results.Json(new { error = "sol_credential_not_found", empresa_id = ex.EmpresaId },
                statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "vault_diag_test_use_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> UnlockPassphraseAsync(
        HttpContext httpCtx,
        VaultUnlockPassphraseRequest body,
        ISolVault solVault,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // Handles the passphrase fallback unlock; it does not use the TPM.
        var logger = loggerFactory.CreateLogger("VaultEndpoints.Unlock");

        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        try
        {
            await solVault.UnlockWithPassphraseAsync(body.RecoveryPassphrase, cancellationToken)
                .ConfigureAwait(false);
            return Results.Ok(new VaultUnlockPassphraseResponse("ok"));
        }
        catch (VaultNotInitializedException)
        {
            return Results.Json(new { error = "not_initialized" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (IncorrectRecoveryPassphraseException)
        {
            // Deliberately do NOT distinguish wrong-len vs wrong-content
            // (failure_posture §8 anti-enumeration).
            return Results.Json(new { error = "incorrect_passphrase" }, statusCode: StatusCodes.Status401Unauthorized);
        }
        catch (VaultBlobCorruptedException ex)
        {
            // Corrupted stored data is logged without the user id and gets its own 500 code,
            // separate from "internal".
            logger.LogError(ex, "vault_blob_corrupted");
            return Results.Json(new { error = "blob_corrupted" }, statusCode: StatusCodes.Status500InternalServerError);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "vault_unlock_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> UnlockChallengeAsync(
        HttpContext httpCtx,
        VaultUnlockChallengeRequest body,
        IVaultUnlockService unlockService,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("VaultEndpoints.UnlockChallenge");

        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        // The remote IP is null when the connection has no remote address, and the user agent is
        // an empty string when the header is absent. Both are passed on as they are.
        var ip = httpCtx.Connection.RemoteIpAddress?.ToString();
        var ua = httpCtx.Request.Headers.UserAgent.ToString();

        try
        {
            var response = await unlockService.CreateChallengeAsync(body.DeviceId, ip, ua, cancellationToken)
                .ConfigureAwait(false);
            // 201 is returned because a new challenge is created; the body the service returns is
            // sent unchanged.
            return Results.Json(response, statusCode: StatusCodes.Status201Created);
        }
        catch (KeyNotFoundException)
        {
            // Unknown or unregistered device — KeyNotFoundException (REQ-INV-4).
            return Results.Json(new { error = "device_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "vault_unlock_challenge_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> UnlockVerifyAsync(
        HttpContext httpCtx,
        VaultUnlockVerifyRequest body,
        IVaultUnlockService unlockService,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("VaultEndpoints.UnlockVerify");

        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        byte[] signature;
        try
        {
            // A null SignatureB64 becomes an empty string, which decodes to a zero-length array,
            // so a missing signature reaches the service as empty bytes instead of failing here.
            signature = Convert.FromBase64String(body.SignatureB64 ?? string.Empty);
        }
        catch (FormatException)
        {
            // Malformed base64 is rejected before the service is called, so no challenge is used
            // up by a bad encoding.
            return Results.Json(new { error = "invalid_signature_encoding" }, statusCode: StatusCodes.Status400BadRequest);
        }

        try
        {
            var response = await unlockService.VerifyAndUnlockAsync(body.ChallengeId, signature, cancellationToken)
                .ConfigureAwait(false);
            return Results.Ok(response);
        }
        catch (ChallengeNotPendingException)
        {
            // Both a challenge that is no longer pending and an expired one return 410, so the
            // client has to request a new challenge.
            return Results.Json(new { error = "challenge_not_pending" }, statusCode: StatusCodes.Status410Gone);
        }
        catch (ChallengeExpiredException)
        {
            return Results.Json(new { error = "challenge_expired" }, statusCode: StatusCodes.Status410Gone);
        }
        catch (InvalidSignatureException)
        {
            // A signature that does not verify gives 401, while a bad base64 encoding gives 400,
            // so the two failures stay distinct.
            return Results.Json(new { error = "invalid_signature" }, statusCode: StatusCodes.Status401Unauthorized);
        }
        catch (KeyNotFoundException)
        {
            // Device disappeared mid-handshake (REQ-INV-4).
            return Results.Json(new { error = "device_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "vault_unlock_verify_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// POST /admin/vault/lock — OWNER only, dev/testing (C2).
    ///
    /// Forces an immediate vault lock regardless of DB access state.
    ///
    /// Response 200 with { "status": "locked" } on success.
    /// </summary>
    private static async Task<IResult> AdminLockAsync(
        HttpContext httpCtx,
        ISolVault solVault,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("VaultEndpoints.AdminLock");

        if (!TryRequireOwner(httpCtx, out var ownerId, out var authProblem))
            return authProblem!;

        try
        {
            // The lock is forced through ISolVault. Unlike the other routes, there are no typed
            // catches here.
            await solVault.LockAsync(cancellationToken).ConfigureAwait(false);
            // A successful forced lock is logged at warning level with the owner id.
            logger.LogWarning("vault_admin_lock user_id={UserId} (dev-only endpoint)", ownerId);
            return Results.Ok(new { status = "locked" });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "vault_admin_lock_failed user_id={UserId}", ownerId);
            return Results.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    // ----- helpers -----

    internal static bool TryRequireOwner(HttpContext ctx, out Guid ownerId, out IResult? errorResult)
    {
        // Both out values are set first, so every return path leaves them defined; on failure
        // ownerId stays Guid.Empty.
        ownerId = Guid.Empty;
        errorResult = null;

        // "sub" is checked first, then the NameIdentifier claim type, so tokens whose subject
        // claim was remapped still resolve.
        var rawSub = ctx.User?.FindFirst("sub")?.Value
                     ?? ctx.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // The identity check runs before the role check, so a missing or non-GUID subject gives
        // 401 even for an OWNER role. For example, sub "abc" fails TryParse and returns
        // unauthorized.
        if (string.IsNullOrWhiteSpace(rawSub) || !Guid.TryParse(rawSub, out var uid))
        {
            errorResult = Results.Json(new { error = "unauthorized" }, statusCode: StatusCodes.Status401Unauthorized);
            return false;
        }

        var role = ctx.User?.FindFirst("role")?.Value
                   ?? ctx.User?.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value;

        // The comparison is ordinal and case-sensitive: a role of "owner" or no role at all (null)
        // gets 403 forbidden_owner_required.
        if (!string.Equals(role, "OWNER", StringComparison.Ordinal))
        {
            errorResult = Results.Json(new { error = "forbidden_owner_required" }, statusCode: StatusCodes.Status403Forbidden);
            return false;
        }

        ownerId = uid;
        return true;
    }

    /// <summary>
    /// E10 / WP-Gate9 — scope check for routes that target a single empresa.
    ///
    /// Returns true when:
    ///  - role=OWNER (owner has blanket access per REQ-RB1), or
    ///  - role=AUXILIARY and the user has an active UserEmpresaAccess row for
    ///    the requested empresaId (REQ-RB2).
    ///
    /// Returns false (with errorResult=401 unauthorized when no sub claim) or
    /// false (with errorResult=403 forbidden_empresa_scope when the user
    /// lacks access to the target empresa).
    ///
    /// The caller holds the userId and may emit its own audit row for the 403,
    /// attaching its own contextual payload (operation name, etc).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token threaded into the access repo call.</param>
    public static async Task<(bool isAllowed, Guid userId, IResult? errorResult)> TryRequireEmpresaAccessAsync(
        HttpContext ctx,
        Guid empresaId,
        IUserEmpresaAccessRepository accessRepo,
        CancellationToken cancellationToken)
    {
        // Uses the same claim lookup as TryRequireOwner, with "sub" first and then NameIdentifier.
        var rawSub = ctx.User?.FindFirst("sub")?.Value
                     ?? ctx.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // userId is Guid.Empty only on this path; every later return carries the parsed id.
        if (string.IsNullOrWhiteSpace(rawSub) || !Guid.TryParse(rawSub, out var uid))
            return (false, Guid.Empty, Results.Json(new { error = "unauthorized" }, statusCode: StatusCodes.Status401Unauthorized));

        // An OWNER returns allowed without calling the repository.
        var role = ctx.User?.FindFirst("role")?.Value
                   ?? ctx.User?.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value;

        // OWNER has blanket access.
        if (string.Equals(role, "OWNER", StringComparison.Ordinal))
            return (true, uid, null);

        // AUXILIARY: must have active UserEmpresaAccess row for the empresa.
        if (string.Equals(role, "AUXILIARY", StringComparison.Ordinal))
        {
            // The repository is queried only for AUXILIARY; all active rows for the user are
            // loaded and then filtered in memory.
            var ownedEmpresas = await accessRepo.GetActiveAccessForUserAsync(uid, cancellationToken).ConfigureAwait(false);
            // For example, an AUXILIARY with rows for empresas A and B asking for C finds no match
            // and falls through to 403. An empty row list also falls through.
            if (ownedEmpresas.Any(a => a.EmpresaId == empresaId))
                return (true, uid, null);
        }

        // Any other role, including null, ends here too. The parsed userId is returned even on
        // denial so the caller can write its own audit row.
        return (false, uid, Results.Json(new { error = "forbidden_empresa_scope" }, statusCode: StatusCodes.Status403Forbidden));
    }
}
