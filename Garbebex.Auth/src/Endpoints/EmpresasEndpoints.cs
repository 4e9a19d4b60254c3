/*
 * Exposes HTTP handlers for creating, listing and updating companies, storing a company's SOL
 * credential and provisioning API client credentials from it. Every handler first runs a guard
 * from VaultEndpoints and returns that guard's error result unchanged when it fails. The create,
 * list and update handlers require an owner, while the two credential handlers check access to the
 * specific empresa id. Domain work goes through IEmpresaService and the vault, and each handler
 * maps known exception types to JSON bodies with fixed error codes, logging only unexpected
 * failures before answering 500. The bootstrap handler needs a SOL credential to have been stored
 * first through the sol route.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garbebex.Auth.Exceptions;
using Garbebex.Auth.Models.Vault;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// Endpoints REST de empresas.
/// </summary>
public static class EmpresasEndpoints
{
    /// <summary>Extension registrando todos los endpoints <c>/empresas/*</c>.</summary>
    public static IEndpointRouteBuilder MapEmpresasEndpoints(this IEndpointRouteBuilder app)
    {
        // The {id:guid} constraint means ids that do not parse as a Guid never match these routes,
        // so the handlers always receive a valid Guid.
        app.MapPost("/empresas", CreateEmpresaAsync);
        app.MapGet("/empresas", ListEmpresasAsync);
        app.MapPut("/empresas/{id:guid}/regimen", SetRegimenAsync);
        app.MapPut("/empresas/{id:guid}/clasificacion", SetClasificacionFiscalAsync);
        app.MapPost("/empresas/{id:guid}/sol", StoreSolAsync);
        app.MapPost("/empresas/{id:guid}/bootstrap-cliente-api", BootstrapClienteApiAsync);
        return app;
    }

    private static async Task<IResult> CreateEmpresaAsync(
        HttpContext httpCtx,
        EmpresaCreateRequest body,
        IEmpresaService empresaService,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ILogger logger = loggerFactory.CreateLogger("EmpresasEndpoints.Create");
        // On failure errorResult holds the response to send, hence the null-forgiving return; on
        // success ownerId serves both as the creator and as the scope for the duplicate lookup
        // below.
        if (!VaultEndpoints.TryRequireOwner(httpCtx, out var ownerId, out IResult? errorResult))
        {
            return errorResult!;
        }

        try
        {
            var empresa = await empresaService.CreateEmpresaAsync(
                body.Ruc,
                body.RazonSocial,
                body.RegimenTributario,
                ownerId,
                cancellationToken).ConfigureAwait(false);

            // The 201 status is sent only for a fresh insert; the duplicate path below answers 200
            // with the same response shape, so a client repeating the same RUC gets the stored
            // company back.
            return TypedResults.Json(
                new EmpresaCreateResponse(
                    empresa.Id,
                    empresa.Ruc,
                    empresa.RazonSocial,
                    empresa.RegimenTributario,
                    empresa.Rubro,
                    empresa.RegionTributaria,
                    empresa.CreatedAt),
                statusCode: StatusCodes.Status201Created);
        }
        catch (DuplicateRucException ex)
        {
            // A duplicate is resolved with a lookup scoped by ownerId: when it finds the RUC, the
            // stored row is returned with 200, which makes a repeated create behave idempotently;
            // when it returns null, the 409 below applies.
            var existing = await empresaService.GetByRucForOwnerAsync(ex.Ruc, ownerId, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                return TypedResults.Json(
                    new EmpresaCreateResponse(
                        existing.Id,
                        existing.Ruc,
                        existing.RazonSocial,
                        existing.RegimenTributario,
                        existing.Rubro,
                        existing.RegionTributaria,
                        existing.CreatedAt),
                    statusCode: StatusCodes.Status200OK);
            }
            // The conflicting RUC is taken from the exception rather than from the request body.
            return TypedResults.Json(new { error = "duplicate_ruc", ruc = ex.Ruc }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (ArgumentException ex)
        {
            // Catch clauses are tried in order, so this one only sees ArgumentExceptions that are
            // not a DuplicateRucException; the exception message goes back to the client as
            // detail.
            return TypedResults.Json(new { error = "invalid_ruc", detail = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            // Only this unexpected path is logged; the client errors above return without a log
            // entry.
            logger.LogError(ex, "empresa_create_failed user_id={UserId}", ownerId);
            return TypedResults.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> ListEmpresasAsync(
        HttpContext httpCtx,
        IEmpresaService empresaService,
        CancellationToken cancellationToken)
    {
        if (!VaultEndpoints.TryRequireOwner(httpCtx, out var ownerId, out IResult? errorResult))
        {
            return errorResult!;
        }

        // There is no try/catch here, so a failure in the listing propagates to the host instead
        // of producing the JSON 500 body the other handlers return.
        var list = await empresaService.ListByOwnerAsync(ownerId, cancellationToken).ConfigureAwait(false);
        // Select is lazy, so each entity is projected while the response is serialized; an owner
        // with no companies gets an empty JSON array.
        return TypedResults.Ok(list.Select(e => new EmpresaCreateResponse(
            e.Id,
            e.Ruc,
            e.RazonSocial,
            e.RegimenTributario,
            e.Rubro,
            e.RegionTributaria,
            e.CreatedAt)));
    }

    private static async Task<IResult> SetRegimenAsync(
        HttpContext httpCtx,
        Guid id,
        EmpresaRegimenRequest body,
        IEmpresaService empresaService,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ILogger logger = loggerFactory.CreateLogger("EmpresasEndpoints.SetRegimen");
        if (!VaultEndpoints.TryRequireOwner(httpCtx, out var ownerId, out IResult? errorResult))
        {
            return errorResult!;
        }

        try
        {
            var updated = await empresaService
                .SetRegimenAsync(id, body.RegimenTributario, ownerId, cancellationToken)
                .ConfigureAwait(false);
            // A null result from the service, which was given ownerId, is reported as 404.
            if (updated is null)
            {
                return TypedResults.Json(new { error = "empresa_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
            return TypedResults.Ok(new EmpresaCreateResponse(
                updated.Id,
                updated.Ruc,
                updated.RazonSocial,
                updated.RegimenTributario,
                updated.Rubro,
                updated.RegionTributaria,
                updated.CreatedAt));
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the service marks a rejected regimen value, and its
            // message is returned as detail.
            return TypedResults.Json(new { error = "invalid_regimen", detail = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "empresa_set_regimen_failed empresa_id={EmpresaId} user_id={UserId}", id, ownerId);
            return TypedResults.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> SetClasificacionFiscalAsync(
        HttpContext httpCtx,
        Guid id,
        EmpresaClasificacionRequest body,
        IEmpresaService empresaService,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ILogger logger = loggerFactory.CreateLogger("EmpresasEndpoints.SetClasificacion");
        if (!VaultEndpoints.TryRequireOwner(httpCtx, out var ownerId, out IResult? errorResult))
        {
            return errorResult!;
        }

        try
        {
            // Rubro and Region are set together in one call; the response reports the region under
            // RegionTributaria.
            var updated = await empresaService
                .SetClasificacionFiscalAsync(id, body.Rubro, body.Region, ownerId, cancellationToken)
                .ConfigureAwait(false);
            if (updated is null)
            {
                return TypedResults.Json(new { error = "empresa_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
            return TypedResults.Ok(new EmpresaCreateResponse(
                updated.Id,
                updated.Ruc,
                updated.RazonSocial,
                updated.RegimenTributario,
                updated.Rubro,
                updated.RegionTributaria,
                updated.CreatedAt));
        }
        catch (ArgumentException ex)
        {
            // Same mapping as the regimen route, with its own error code.
            return TypedResults.Json(new { error = "invalid_clasificacion", detail = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "empresa_set_clasificacion_failed empresa_id={EmpresaId} user_id={UserId}", id, ownerId);
            return TypedResults.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> StoreSolAsync(
        HttpContext httpCtx,
        Guid id,
        StoreSolCredentialRequest body,
        IEmpresaService empresaService,
        ISolVault solVault,
        IUserEmpresaAccessRepository accessRepo,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ILogger logger = loggerFactory.CreateLogger("EmpresasEndpoints.StoreSol");
        // Unlike the owner-only routes, this guard checks the caller's access to this particular
        // empresa through accessRepo, and it yields the ownerId passed on to the vault.
        var (ok, ownerId, errorResult) = await VaultEndpoints
            .TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, cancellationToken)
            .ConfigureAwait(false);
        if (!ok)
        {
            return errorResult!;
        }

        // The lookup is by id alone and runs after the access guard; the company's Ruc is stored
        // alongside the credential.
        var empresa = await empresaService.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (empresa is null)
        {
            return TypedResults.Json(new { error = "empresa_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        try
        {
            // The password goes straight to the vault; the response carries only the empresa id
            // and a timestamp, never the username or the password.
            await solVault.StoreCredentialAsync(
                empresa.Id,
                empresa.Ruc,
                body.UsuarioSol,
                body.ClaveSol,
                ownerId,
                cancellationToken).ConfigureAwait(false);

            // The timestamp comes from the server clock after the store returns, not from the
            // vault record.
            return TypedResults.Json(
                new StoreSolCredentialResponse(empresa.Id, DateTimeOffset.UtcNow),
                statusCode: StatusCodes.Status201Created);
        }
        catch (VaultLockedException)
        {
            // A locked vault is reported as a state conflict (409), not as a bad request.
            return TypedResults.Json(new { error = "vault_locked" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "store_sol_failed empresa_id={EmpresaId} user_id={UserId}", empresa.Id, ownerId);
            return TypedResults.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> BootstrapClienteApiAsync(
        HttpContext httpCtx,
        Guid id,
        IEmpresaService empresaService,
        ISolVault solVault,
        IClienteApiBootstrapper bootstrapper,
        ISolCredentialRepository solCredRepo,
        IUserEmpresaAccessRepository accessRepo,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ILogger logger = loggerFactory.CreateLogger("EmpresasEndpoints.BootstrapClienteApi");
        // The same per-empresa access guard as the sol route applies here.
        var (ok, ownerId, errorResult) = await VaultEndpoints
            .TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, cancellationToken)
            .ConfigureAwait(false);
        if (!ok)
        {
            return errorResult!;
        }

        var empresa = await empresaService.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (empresa is null)
        {
            return TypedResults.Json(new { error = "empresa_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        try
        {
            // The SOL password is only visible inside action, so the stored username is read and
            // provisioning runs within that scope.
            var bootstrapResult = await solVault.UseAsync(
                empresa.Id,
                operationName: "BOOTSTRAP_CLIENTE_API",
                action: async (claveSol, ct) =>
                {
                    // This lookup runs inside the vault scope with the scope's token ct. A missing
                    // active record throws, and the matching catch below turns it into a 409 that
                    // points the client at the sol route.
                    var record = await solCredRepo.GetActiveByEmpresaIdAsync(empresa.Id, ct).ConfigureAwait(false)
                        ?? throw new SolCredentialNotFoundException(empresa.Id);

                    // The provisioner's result, with client id, secret, app name and whether a new
                    // app was created, is the value UseAsync returns.
                    return await bootstrapper.ProvisionAsync(empresa.Ruc, record.UsuarioSol, claveSol, ct).ConfigureAwait(false);
                },
                cancellationToken).ConfigureAwait(false);

            // Storing runs only after provisioning has succeeded and outside the vault scope; if
            // it fails, the general catch answers 500 even though provisioning has already run.
            await solVault.StoreApiCredentialsAsync(
                empresa.Id,
                bootstrapResult.ClientId,
                bootstrapResult.ClientSecret,
                bootstrapResult.IsNewApp,
                ownerId,
                cancellationToken).ConfigureAwait(false);

            // ClientSecret is not included in the body; it is only handed to the vault above.
            return TypedResults.Json(
                new
                {
                    empresaId = empresa.Id,
                    clientId = bootstrapResult.ClientId,
                    isNewApp = bootstrapResult.IsNewApp,
                    appName = bootstrapResult.AppName,
                    provisionedAt = DateTimeOffset.UtcNow,
                },
                statusCode: StatusCodes.Status201Created);
        }
        catch (VaultLockedException)
        {
            return TypedResults.Json(new { error = "vault_locked" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (SolCredentialNotFoundException)
        {
            return TypedResults.Json(new { error = "sol_credential_not_found", message = "La empresa no tiene clave SOL almacenada. Cargarla primero via POST /empresas/{id}/sol." }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (InvalidClaveSolException ex)
        {
            // A rejected SOL password maps to 400, with the RUC taken from the exception.
            return TypedResults.Json(new { error = "invalid_clave_sol", ruc = ex.Ruc, detail = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (PortalChangedException ex)
        {
            // A change in the upstream portal maps to 502 rather than 500.
            return TypedResults.Json(new { error = "portal_changed", detail = ex.Message }, statusCode: StatusCodes.Status502BadGateway);
        }
        catch (ClienteApiBootstrapInfraException ex)
        {
            // Infrastructure failures are logged and answered with 503, kept separate from the
            // generic 500.
            logger.LogError(ex, "bootstrap_cliente_api_infra empresa_id={EmpresaId}", empresa.Id);
            return TypedResults.Json(new { error = "bootstrap_infra", detail = ex.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "bootstrap_cliente_api_failed empresa_id={EmpresaId} user_id={UserId}", empresa.Id, ownerId);
            return TypedResults.Json(new { error = "internal" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
