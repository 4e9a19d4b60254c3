/*
 * Maps the control panel's system routes: the machine id, the stored registry state and the study
 * details, and, only in the Development environment, a rules health report and a rules reload.
 * Each handler reads from injected services and wraps the values in the response records declared
 * at the end. Whether the rules routes exist is decided once at mapping time, so outside
 * Development they are never registered and answer as unknown routes.
 */
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Registry;
using Garbebex.Auth;
using Garbebex.Auth.Rules.Exceptions;
using Garbebex.Domain.Services;
using static Garbebex.Infrastructure.DependencyInjection;
using Garbebex.Infrastructure.Registry;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Tools/diagnostics endpoints for the control panel.
///
///   Estado de registro     — GET /system/machine-id + GET /system/registry-status.
///   Datos del estudio      — GET /system/study-info.
///   Estado de reglas       — GET /system/rules-status + POST /system/rules-reload
///                            (Development environment only; reload uses the
///                            configured rules directory by default, override in body).
/// </summary>
public static class SystemEndpoints
{
    public static IEndpointRouteBuilder MapSystemEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/system/machine-id", async (IMachineIdProvider provider, CancellationToken ct) =>
        {
            var machineId = await provider.GetOrGenerateAsync(ct).ConfigureAwait(false);
            return Results.Ok(new MachineIdResponse(machineId));
        });

        app.MapGet("/system/registry-status", async (IRegistryStateStore stateStore, IOptions<RegistryOptions> registryOptions, CancellationToken ct) =>
        {
            var state = await stateStore.GetAsync(ct).ConfigureAwait(false);
            // Combines the persisted registration and heartbeat state with the registry base URL,
            // which comes from configured options and not from the store.
            return Results.Ok(new RegistryStatusResponse(
                state.RegisteredAt,
                state.LastHeartbeatAt,
                state.LastHeartbeatStatus,
                registryOptions.Value.BaseUrl));
        });

        app.MapGet("/system/study-info", async (IStudyInfoRepository studies, IUserRepository users, CancellationToken ct) =>
        {
            var study = await studies.GetAsync(ct).ConfigureAwait(false);
            // OwnerExists is computed apart from the study, so it is still sent when no study is
            // found and both study fields are null.
            var ownerExists = await users.AnyOwnerExistsAsync(ct).ConfigureAwait(false);

            // When GARBEBEX_HIDE_RUC is "true" (any case) the main RUC is returned as null, same as
            // when no study exists; the name is still sent.
            var hideRuc = string.Equals(Environment.GetEnvironmentVariable("GARBEBEX_HIDE_RUC"), "true", StringComparison.OrdinalIgnoreCase);

            return Results.Ok(new StudyInfoResponse(
                study?.Nombre,
                hideRuc ? null : study?.RucPrincipal,
                ownerExists));
        });

        // GetService yields null when no host environment is registered, and the comparison with
        // true then treats that like any environment other than Development.
        var hostEnvironment = app.ServiceProvider.GetService<Microsoft.Extensions.Hosting.IHostEnvironment>();
        if (hostEnvironment?.IsDevelopment() == true)
        {
            app.MapGet("/system/rules-status", (IRulesEngine rulesEngine) =>
            {
                // Health is recomputed on every request, so the report reflects whatever rule set
                // is loaded at that moment.
                var health = rulesEngine.RunHealthCheck();
                return Results.Ok(new RulesStatusResponse(
                    rulesEngine.CurrentVersion,
                    health.RulesLoaded,
                    health.IgvRateValid,
                    health.RetentionRatesValid,
                    health.DocumentTypesValid,
                    health.AllValid));
            });

            app.MapPost(
                "/system/rules-reload",
                async (
                    RulesReloadRequest? request,
                    IRulesEngine rulesEngine,
                    RulesDirectory defaultDirectory,
                    CancellationToken ct) =>
                {
                    // A missing body, a null directory and a blank one all fall back to the
                    // configured default path; for example, {"rulesDirectory": "  "} reloads from
                    // the default.
                    var dir = string.IsNullOrWhiteSpace(request?.RulesDirectory)
                        ? defaultDirectory.Path
                        : request!.RulesDirectory!;
                    try
                    {
                        await rulesEngine.ReloadAsync(dir, ct).ConfigureAwait(false);
                        // The health check runs after the reload, so the reply describes the newly
                        // loaded set and its version.
                        var health = rulesEngine.RunHealthCheck();
                        return Results.Ok(new RulesStatusResponse(
                            rulesEngine.CurrentVersion,
                            health.RulesLoaded,
                            health.IgvRateValid,
                            health.RetentionRatesValid,
                            health.DocumentTypesValid,
                            health.AllValid));
                    }
                    catch (UnsupportedRulesSchemaException unsupportedEx)
                    {
                        // Both refusal kinds answer 422 and carry the version read after the
                        // failed reload; exceptions of any other type are not caught here.
                        return Results.UnprocessableEntity(new RulesReloadErrorResponse(
                            "unsupported_schema",
                            unsupportedEx.Message,
                            rulesEngine.CurrentVersion));
                    }
                    catch (RulesValidationException validationEx)
                    {
                        // Validation failures report the exception's Reason instead of its
                        // Message.
                        return Results.UnprocessableEntity(new RulesReloadErrorResponse(
                            "validation_failed",
                            validationEx.Reason,
                            rulesEngine.CurrentVersion));
                    }
                });
        }

        return app;
    }
}

public sealed record MachineIdResponse(string MachineId);

/// <summary>
/// Used by both the status route and a successful reload, so the two replies carry the same fields.
/// </summary>
public sealed record RulesStatusResponse(
    string CurrentVersion,
    bool RulesLoaded,
    bool IgvRateValid,
    bool RetentionRatesValid,
    bool DocumentTypesValid,
    bool AllValid);

/// <summary>
/// RulesDirectory may be null or blank, in which case the configured default directory is used.
/// </summary>
public sealed record RulesReloadRequest(string? RulesDirectory);

public sealed record RegistryStatusResponse(
    DateTimeOffset? RegisteredAt,
    DateTimeOffset? LastHeartbeatAt,
    string? LastHeartbeatStatus,
    string BaseUrl);

/// <summary>
/// Nombre and RucPrincipal are both null when no study exists.
/// </summary>
public sealed record StudyInfoResponse(string? Nombre, string? RucPrincipal, bool OwnerExists);

/// <summary>The reload was refused; CurrentVersion is the set still in force.</summary>
public sealed record RulesReloadErrorResponse(string Error, string Message, string? CurrentVersion);
