/*
 * Adds an owner-only POST endpoint that builds a local support bundle. The handler checks the
 * user's identity and role claims, gets a machine id, resolves the logs and output folders from
 * configuration with fallbacks, and gathers a few environment values. It passes all of these to
 * DiagnosticBundleBuilder and returns the path of the ZIP it produced.
 */
using System.Runtime.CompilerServices;
using Garbebex.Domain;
using Garbebex.Domain.Services;
using Garbebex.Server.Observability;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Endpoints de diagnostico para que el contador genere un zip con la
/// info que le pedira soporte cuando algo falle. Auth: owner-only via
/// claim <c>role</c> = "OWNER". Sin usuario devolvemos 401; si la cuenta
/// no es OWNER, devolvemos 403.
///
/// El zip NO se sube a ningun lado al generarse — queda en disco local.
/// </summary>
public static class DiagnosticEndpoints
{
    public static IEndpointRouteBuilder MapDiagnosticEndpoints(this IEndpointRouteBuilder app)
    {
        // === Owner: generar bundle de soporte ===
        app.MapPost("/admin/diagnostic-bundle", async (
            HttpContext ctx,
            DiagnosticBundleBuilder builder,
            IMachineIdProvider machineIdProvider,
            IRulesEngine rulesEngine,
            IConfiguration config,
            CancellationToken ct) =>
        {
            // Checks the short "sub" claim first, then the long-form nameidentifier claim type, so
            // either claim naming is accepted.
            var sub = ctx.User?.FindFirst("sub")?.Value
                ?? ctx.User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
            if (string.IsNullOrEmpty(sub))
                return Results.Unauthorized();
            var role = ctx.User?.FindFirst("role")?.Value
                ?? ctx.User?.FindFirst("http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value;
            // Ordinal comparison, so "owner" in any other casing gets 403.
            if (!string.Equals(role, "OWNER", StringComparison.Ordinal))
                return Results.StatusCode(403);

            var machineId = await machineIdProvider
                .GetOrGenerateAsync(ct)
                .ConfigureAwait(false);
            // The configured folder wins. Otherwise it uses the folder of the resolved log file
            // path, and the temp folder if that has no folder part.
            var logsDir = config["Diagnostics:LogsDir"]
                ?? Path.GetDirectoryName(Program.ResolveLogsPath())
                ?? Path.GetTempPath();
            var outputDir = config["Diagnostics:OutputDir"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Garbebex", "diagnostics");

            // Port and log level fall back to defaults. The two disabled flags stay null when
            // their variables are unset.
            var env = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["server.port"] = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_PORT") ?? "5000",
                ["logs.path"] = logsDir,
                ["log.level"] = Environment.GetEnvironmentVariable("GARBEBEX_LOG_LEVEL") ?? "Information",
                ["tunnel.disabled"] = Environment.GetEnvironmentVariable("GARBEBEX_TUNNEL_DISABLED"),
                ["registry.disabled"] = Environment.GetEnvironmentVariable("GARBEBEX_REGISTRY_DISABLED"),
                ["machineId"] = machineId,
            };

            var bundleOptions = new BundleOptions(
                LogsDir: logsDir,
                OutputDir: outputDir,
                AppVersion: Program.GetVersion(),
                RulesVersion: rulesEngine.CurrentVersion,
                MachineId: machineId,
                UptimeSeconds: (long)StartupTime.ProcessStopwatch.Elapsed.TotalSeconds,
                WatcherStatus: "see /health for full status",
                EnvironmentVariables: env);

            var zipPath = await builder
                .BuildAsync(bundleOptions, ct)
                .ConfigureAwait(false);

            // Returns 200 with the ZIP path, which stays on local disk.
            return Results.Ok(new
            {
                path = zipPath,
                message = "Bundle generado localmente. Revisalo y mandalo a soporte por el canal que prefieras (NO se subio nada a ningun servidor).",
            });
        });

        // Returns the builder so calls can be chained.
        return app;
    }
}
