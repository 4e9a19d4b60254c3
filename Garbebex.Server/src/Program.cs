using System.Reflection;
using Garbebex.Auth.Endpoints;
using Garbebex.Auth.Enrollment;
using Garbebex.Auth.Licensing;
using Garbebex.Auth.Middleware;
using Garbebex.Auth.TwoFactor;
using Garbebex.Auth.TwoFactor.Fcm;
using Garbebex.Infrastructure;
using Garbebex.Infrastructure.Enrollment;
using Garbebex.Infrastructure.Logging;
using Garbebex.Server.BackgroundServices;
using Garbebex.Server.Endpoints;
using Garbebex.Infrastructure.ArchivoDigital.DropFolder;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Server.HealthChecks;
using Garbebex.Server.HostedServices;
using Garbebex.Server.Middleware;
using Garbebex.Server.Observability;
using Garbebex.Server.Relay;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog;
using Serilog.Events;

namespace Garbebex.Server;

public class Program
{
    public static void Main(string[] args)
    {
        // Phase 8.1: resolver el path efectivo del log ANTES de levantar el host
        // para que Try/Catch envuelva todo el startup. Si la carpeta preferida no
        // es escribible, intentamos fallbacks en orden.
        var logsPath = ResolveLogsPath();

        // Everything from builder creation through app.Run sits inside this try so a failure in DI
        // setup, Kestrel binding or any hosted service start is logged as fatal and then rethrown.
        try
        {
            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddWindowsService(opts => { opts.ServiceName = "garbebex-server"; });

            builder.Host.UseSerilog((ctx, services, cfg) =>
            {
                // Fase 7.2 + 7.3: tanto la consola como el archivo rolling (JSON compacto)
                // aplican redacción de secretos sobre el texto final, así ningún
                // destructure policy, property serializado o llamada manual de ILogger
                // puede filtrarlos.
                cfg.ReadFrom.Configuration(ctx.Configuration)
                    .ReadFrom.Services(services)
                    .Enrich.FromLogContext()
                    .Enrich.With<CorrelationIdEnricher>()
                    .Enrich.With<SecretRedactionEnricher>()
                    .Destructure.With<SecretRedactionPolicy>()
                    .WriteTo.Console(new RedactingTextFormatter(
                        new Serilog.Formatting.Display.MessageTemplateTextFormatter(
                            "[{Timestamp:HH:mm:ss} {Level:u3}] {CorrelationId} {Message:lj}{NewLine}{Exception}")))
                    .WriteTo.File(
                        new RedactingTextFormatter(new Serilog.Formatting.Compact.CompactJsonFormatter()),
                        path: logsPath,
                        fileSizeLimitBytes: 10 * 1024 * 1024,
                        shared: true,
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 7)
                    ;

                // Fase 5.11.G: permite override de verbosity desde env var sin tocar
                // appsettings.json. Se aplica DESPUÉS del leído de appsettings para
                // ganar siempre. Útil para diagnosticar problemas con GARBEBEX_LOG_LEVEL=Debug.
                var levelOverride = ParseLogLevelOverride(Environment.GetEnvironmentVariable("GARBEBEX_LOG_LEVEL"));
                // Applied after ReadFrom.Configuration, so a valid GARBEBEX_LOG_LEVEL always wins over
                // the appsettings minimum level. An unset or unparsable value leaves the
                // configured level untouched.
                if (levelOverride is not null)
                {
                    cfg.MinimumLevel.Is(levelOverride.Value);
                }
            },
                // preserveStaticLogger=false (default) y writeToProviders=false:
                // dejamos que el host use el Serilog.ILogger inyectado.
                preserveStaticLogger: false,
                writeToProviders: false);

            // Fase 3.3 — Servidor enlaza sólo en loopback (localhost). Kestrel configurado
            // explícitamente para no escuchar fuera de loopback.
            // Fase 5.10.Z — el puerto es configurable por env var GARBEBEX_SERVER_PORT
            // (default 5000).
            var serverPort = int.TryParse(Environment.GetEnvironmentVariable("GARBEBEX_SERVER_PORT"), out var p) && p > 0 ? p : 5000;
            // ListenLocalhost binds only the loopback addresses, so the port is unreachable from
            // other machines. A missing, non-numeric, zero or negative GARBEBEX_SERVER_PORT falls back
            // to 5000, for example "abc" or "-1" both give 5000.
            builder.WebHost.ConfigureKestrel(opts => opts.ListenLocalhost(serverPort));

            // Persistence (Fase 4b) — EF Core + Npgsql.
            builder.Services.AddGarbebexPersistence(builder.Configuration);

            // Cache (Redis).
            builder.Services.AddGarbebexCache(builder.Configuration);

            // Auth.
            builder.Services.AddGarbebexAuth(builder.Configuration);

            // Health check del subsistema de auth.
            builder.Services.AddSingleton<AuthHealthCheck>();

            // Fase 17.B — Vault subsystem.
            builder.Services.AddGarbebexVault();
            builder.Services.AddHostedService<VaultAutoUnsealHostedService>();

            // Fase 14.2.d — system user bootstrap.
            builder.Services.AddHostedService<SystemUserSeedHostedService>();

            // Fase 5.5 P2.3 + P2.4 — Login rate limit. Bind de los thresholds desde
            // appsettings.json (sección LoginRateLimit).
            builder.Services.AddOptions<LoginRateLimitOptions>()
                .Configure(o => Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(
                    builder.Configuration.GetSection("LoginRateLimit"), o));

            // Fase 5.13.M6 — Signup rate limit.
            builder.Services.AddOptions<SignupRateLimitOptions>()
                .Configure(o => Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(
                    builder.Configuration.GetSection("SignupRateLimit"), o));

            // Fase 5.13.M6 — Vault unlock rate limit.
            builder.Services.AddOptions<VaultUnlockRateLimitOptions>()
                .Configure(o => Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(
                    builder.Configuration.GetSection("VaultUnlockRateLimit"), o));

            // Fase 5.7 P3 — MachineId. Sólo se registra en Windows.
            if (OperatingSystem.IsWindows())
                builder.Services.AddGarbebexMachineId();

            // Fase 6.2 (P0.2.1) — Registry de empresas registradas (clientes/proveedores).
            builder.Services.AddGarbebexRegistry(builder.Configuration);

            // Persistencia de Rules.
            builder.Services.AddGarbebexRules();

            // P10 — Auto-reload de rules al recibir notificación de cambios.
            builder.Services.AddGarbebexRulesWatcher();

            // Licensing — cliente del Cloudflare Worker bridge. Inyecta opciones, storage,
            // proveedor de clave pública embebido, y el HTTP client. El LicenseManager
            // se registra como IHostedService.
            builder.Services.AddOptions<GarbebexLicensingOptions>()
                .Configure(o =>
                {
                    // Values come from the Licensing section first and the environment variables
                    // below override them. An empty or whitespace variable keeps the configured
                    // value.
                    Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(
                        builder.Configuration.GetSection("Licensing"), o);
                    var envUrl = Environment.GetEnvironmentVariable("GARBEBEX_LICENSING_WORKER_URL");
                    if (!string.IsNullOrWhiteSpace(envUrl)) o.WorkerUrl = envUrl;
                    var envBypass = Environment.GetEnvironmentVariable("GARBEBEX_LICENSING_BYPASS");
                    // Only a parsable "true" or "false" (any case) changes Bypass. Text such as
                    // "1" or "yes" fails TryParse and leaves the configured value.
                    if (!string.IsNullOrWhiteSpace(envBypass) && bool.TryParse(envBypass, out var bypass))
                        o.Bypass = bypass;

                    // Fase 5.5 P1.11 — frecuencia del warning de bypass,
                    // GARBEBEX_LICENSING_BYPASS_WARN_INTERVAL en segundos.
                    var bypassInterval = Environment.GetEnvironmentVariable("GARBEBEX_LICENSING_BYPASS_WARN_INTERVAL");
                    // Seconds must be a positive integer, so "300" gives a five minute interval,
                    // while "0" or "-5" keep the configured interval.
                    if (!string.IsNullOrWhiteSpace(bypassInterval) && int.TryParse(bypassInterval, out var intervalSec) && intervalSec > 0)
                        o.BypassWarnInterval = TimeSpan.FromSeconds(intervalSec);
                });
            builder.Services.AddSingleton<LicensingState>();
            builder.Services.AddSingleton<LicenseStorage>();
            builder.Services.AddSingleton<ILicensingPublicKeyProvider, EmbeddedLicensingPublicKeyProvider>();
            builder.Services.AddHttpClient<ILicensingClient, CloudflareLicensingClient>();
            builder.Services.AddSingleton<SoftwareDeviceKeyProvider>();
            builder.Services.AddSingleton<IDeviceKeyProvider, DeviceKeyProviderSelector>();
            builder.Services.AddHostedService<MachineEnrollmentService>();
            // LicenseManager es HostedService (corre inicialización al arranque), pero
            // también necesita ser injectable singleton para otros consumidores.
            // Registramos primero el hosted, luego exponemos la misma instancia en DI.
            builder.Services.AddHostedService<LicenseManager>();
            // AddHostedService registers LicenseManager only as an IHostedService, so this factory
            // finds that same hosted instance rather than building a second one. First() throws if
            // no LicenseManager hosted registration exists, so removing the line above breaks
            // every consumer that resolves LicenseManager.
            builder.Services.AddSingleton(sp => sp.GetServices<IHostedService>().OfType<LicenseManager>().First());

            // Phase 3.C — Relay: tunnel WebSocket al Worker relay-gateway.
            builder.Services.AddOptions<RelayOptions>().Configure(o =>
            {
                // Only the literal "true", ignoring case, disables the relay. Any other value
                // leaves Disabled as it is; it never sets it back to false.
                if (string.Equals(Environment.GetEnvironmentVariable("GARBEBEX_RELAY_DISABLED"), "true", StringComparison.OrdinalIgnoreCase))
                    o.Disabled = true;
                var envConnect = Environment.GetEnvironmentVariable("GARBEBEX_RELAY_CONNECT_URL");
                if (!string.IsNullOrWhiteSpace(envConnect)) o.ConnectUrl = envConnect;
                var envLocal = Environment.GetEnvironmentVariable("GARBEBEX_RELAY_LOCAL_TARGET");
                if (!string.IsNullOrWhiteSpace(envLocal)) o.LocalTargetUrl = envLocal;
            });
            builder.Services.AddHttpClient<RelayRequestForwarder>((sp, c) =>
            {
                var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<RelayOptions>>().Value;
                // new Uri throws if LocalTargetUrl is null, empty or not absolute, and that
                // happens when a RelayRequestForwarder client is first created, not at startup.
                c.BaseAddress = new Uri(opts.LocalTargetUrl);
            });
            builder.Services.AddHostedService<RelayConnectionHostedService>();
            // Phase 5 — Audit persistente en Postgres. Scoped.
            builder.Services.AddScoped<Garbebex.Auth.Audit.IAuthAuditLog, Garbebex.Infrastructure.Audit.PostgresAuthAuditLog>();
            builder.Services.AddScoped<Garbebex.Auth.Audit.IAuditContext, Garbebex.Auth.Audit.AuditContext>();

            // Phase 5.5 P0.5 — Two-factor: opciones, verificador Ed25519, repositorios
            // de dispositivos móviles y challenges, canal, envío FCM y limpieza de challenges.
            builder.Services.AddOptions<TwoFactorOptions>().Configure(o =>
            {
                Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(
                    builder.Configuration.GetSection("TwoFactor"), o);
                // GARBEBEX_MAX_DEVICES takes precedence; GARBEBEX_2FA_MAX_DEVICES is read only when the
                // first one is unset. If the first is set but invalid, the second is not consulted
                // and the configured value stays.
                var envMaxDevices = Environment.GetEnvironmentVariable("GARBEBEX_MAX_DEVICES")
                    ?? Environment.GetEnvironmentVariable("GARBEBEX_2FA_MAX_DEVICES");
                if (!string.IsNullOrWhiteSpace(envMaxDevices) && int.TryParse(envMaxDevices, out var maxDevices) && maxDevices > 0)
                    o.MaxDevicesPerUser = maxDevices;
                var envTtl = Environment.GetEnvironmentVariable("GARBEBEX_2FA_CHALLENGE_TTL_MIN");
                // The TTL is in whole minutes and must be positive, so "10" gives a ten minute
                // challenge lifetime.
                if (!string.IsNullOrWhiteSpace(envTtl) && int.TryParse(envTtl, out var ttlMin) && ttlMin > 0)
                    o.ChallengeTtl = TimeSpan.FromMinutes(ttlMin);
            });
            builder.Services.AddSingleton<IEd25519Verifier, Ed25519Verifier>();
            builder.Services.AddScoped<Garbebex.Auth.IMobileDeviceRepository, Garbebex.Infrastructure.Persistence.Repositories.MobileDeviceRepository>();
            builder.Services.AddScoped<IAuthChallengeRepository, Garbebex.Infrastructure.Persistence.Repositories.AuthChallengeRepository>();
            builder.Services.AddScoped<TwoFactorService>();
            builder.Services.AddSingleton<ITwoFactorChannel, TwoFactorChannel>();
            builder.Services.AddOptions<FcmOptions>().Bind(builder.Configuration.GetSection("Fcm"));
            // Built by hand so the sender gets its own HttpClient instance. That instance lives as
            // long as this singleton.
            builder.Services.AddSingleton<IFcmSender>(sp => new FcmHttpV1Sender(
                sp.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<FcmOptions>>(),
                new HttpClient(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<FcmHttpV1Sender>>()));
            builder.Services.AddHostedService<AuthChallengeCleanupService>();

            // Fase 17.B.3 — consumidores de resultados de importación RCE/CCE.
            builder.Services.AddHostedService<RceImportResultConsumer>();
            builder.Services.AddHostedService<CceImportResultConsumer>();
            builder.Services.AddHostedService<CceSyncWorker>();
            // Fase 17.B.5 — XML SUNAT server-side ingest.
            builder.Services.AddHostedService<XmlIngestWorker>();
            // Archivo Digital SUNAT — vigilancia de la carpeta de entrada.
            builder.Services.AddHostedService<DropFolderWatcher>();
            // Fase 17.E.5 — Retención de archivos procesados.
            builder.Services.AddHostedService<ProcessedRetentionService>();
            // Fase 18.E — Scheduler incremental automático de sincronización por empresa,
            // configurado en appsettings (sección IncrementalSyncScheduler).
            builder.Services.AddOptions<SchedulerOptions>().BindConfiguration("IncrementalSyncScheduler");
            builder.Services.AddHostedService<IncrementalSyncSchedulerHostedService>();

            // Fase 5.9.FIX Phase C — GARBEBEX OAuth broker: opciones, state store y
            // validador del token.
            builder.Services.AddOptions<Auth.OAuth.GarbebexOauthOptions>().Configure(o =>
            {
                Microsoft.Extensions.Configuration.ConfigurationBinder.Bind(
                    builder.Configuration.GetSection("OAuth"), o);
                var oauthBroker = Environment.GetEnvironmentVariable("GARBEBEX_OAUTH_BROKER_URL");
                if (!string.IsNullOrWhiteSpace(oauthBroker)) o.BrokerUrl = oauthBroker;
                // Override operacional de la URL de retorno local.
                var envLocalRet = Environment.GetEnvironmentVariable("GARBEBEX_OAUTH_LOCAL_RETURN_URL");
                if (!string.IsNullOrWhiteSpace(envLocalRet)) o.LocalReturnUrlOverride = envLocalRet;
                var envRetJson = Environment.GetEnvironmentVariable("GARBEBEX_OAUTH_RETURN_JSON");
                // Both OAuth flags change only when the text parses as a bool; otherwise the bound
                // appsettings value stays.
                if (!string.IsNullOrWhiteSpace(envRetJson) && bool.TryParse(envRetJson, out var b))
                    o.ReturnJsonInsteadOfRedirect = b;
                var envBrokerOff = Environment.GetEnvironmentVariable("GARBEBEX_OAUTH_BROKER_DISABLED");
                if (!string.IsNullOrWhiteSpace(envBrokerOff) && bool.TryParse(envBrokerOff, out var bd))
                    o.BrokerDisabled = bd;
            });
            builder.Services.AddSingleton<Auth.OAuth.IOAuthStateStore, Infrastructure.OAuth.RedisOAuthStateStore>();
            builder.Services.AddSingleton<Auth.OAuth.GarbebexOauthTokenValidator>();

            // Fase 5.13.M4 — Error tracking persistente en Postgres + notificación al Owner.
            builder.Services.AddScoped<Garbebex.Infrastructure.Observability.IErrorEventStore,
                Garbebex.Infrastructure.Observability.ErrorEventStore>();
            // Notifier NoOp registrado para satisfacer DI.
            builder.Services.AddSingleton<Garbebex.Server.Observability.IOwnerHealthNotifier,
                Garbebex.Server.Observability.NoOpOwnerHealthNotifier>();
            builder.Services.AddScoped<Garbebex.Server.Observability.DiagnosticBundleBuilder>();

            var app = builder.Build();

            // Capturar excepciones unhandled en hilos de background (sin HTTP context)
            // para que aparezcan también en el modo service (no solo en debug).
            Garbebex.Server.Observability.GlobalExceptionHooks.Install(
                app.Services,
                app.Services.GetRequiredService<ILogger<Program>>());

            // Correlation id runs first, so the error tracking, request logging and auth
            // middleware below all log under the same id.
            app.UseMiddleware<CorrelationIdMiddleware>();
            app.UseMiddleware<ErrorTrackingMiddleware>();
            app.UseSerilogRequestLogging();

            // Phase 5d — WebSocket support.
            app.UseWebSockets();

            // Cableando auth chain.
            app.UseMiddleware<AuditContextMiddleware>();
            // The rate limit middleware sits ahead of GarbebexAuthMiddleware, so throttled requests
            // are rejected before any authentication work is done. The signup endpoint is public
            // and has to be limited before auth.
            app.UseMiddleware<LoginRateLimitMiddleware>();

            // Fase 5.13.M6 — Signup rate-limit ANTES de Auth (endpoint es público).
            app.UseMiddleware<SignupRateLimitMiddleware>();

            // Fase 5.13.M6 — Vault unlock rate-limit.
            app.UseMiddleware<VaultUnlockRateLimitMiddleware>();

            // Authentication runs before EmpresaScopeMiddleware, which therefore sees the already
            // authenticated request.
            app.UseMiddleware<GarbebexAuthMiddleware>();

            // Fase 5.5 P1.7 — EmpresaScope.
            app.UseMiddleware<EmpresaScopeMiddleware>();

            app.MapHealthEndpoint();
            app.MapAuthEndpoints();
            app.MapSystemEndpoints();
            app.MapLicensingEndpoints();
            app.MapOAuthEndpoints();
            app.MapDeviceEndpoints();
            // Fase 14.3.7 — Mobile bind endpoint.
            app.MapMobileBindEndpoints();
            app.MapTwoFactorEndpoints();
            app.MapAuditEndpoints();
            // P1.7 — SOL Clave audit log endpoints.
            app.MapSolAuditEndpoints();
            // P1.8 — Rules audit log endpoints.
            app.MapRulesAuditEndpoints();
            // Phase 17.B.7.6 — Vault endpoints.
            app.MapVaultEndpoints();
            // Phase 6.2 (P0.2.1) — registry de empresas.
            app.MapEmpresasEndpoints();
            // P1.1 cloud-sync — endpoints internos SIRE.
            app.MapSireInternalEndpoints();
            // Fase 17.C — CCE endpoints internos.
            app.MapCceInternalEndpoints();
            // Fase 16.F.3 — Archivo Digital SUNAT.
            app.MapArchivoEndpoints();
            // Fase 17.B — RCE endpoints.
            app.MapRceEndpoints();
            // Fase 17.C — RVIE endpoints.
            app.MapRvieEndpoints();
            // Fase 17.B.7.4/7.5 — SIRE RVIE/RCE BANDEJA endpoints.
            app.MapSireBandejaEndpoints();
            // Fase 17.F — preliquidación endpoints.
            app.MapPreliquidacionEndpoints();
            // Fase 17.B.5 — SOL Clave verify endpoints.
            app.MapSolVerifyEndpoints();
            // Fase 6 — diagnóstico de fuente por RUC.
            app.MapSourceDiagnosticEndpoints();
            // Fase 9.5 — Notifications.
            app.MapNotificationsEndpoints();
            // Fase 11.3 — Portal feed interno.
            app.MapPortalInternalEndpoints();
            // Diagnóstico.
            app.MapDiagnosticEndpoints();
            // Fase 14.8.G.2 — scraper diagnostics.
            app.MapScraperDiagnosticsEndpoints();
            // Fase 17.B.5 — RUC SUNAT endpoints.
            app.MapSunatRucEndpoints();

            // Logged just before Run so the banner records the port that was actually bound along
            // with the assembly version.
            Serilog.Log.Information("Garbebex.Server escuchando en http://localhost:{Port} — version {Version}", serverPort, GetVersion());
            app.Run();
        }
        catch (Exception ex)
        {
            // If the Serilog host setup never ran, the static logger may not have the file sink
            // yet, so the fatal write can go nowhere. The inner catch falls back to stderr so a
            // logging failure never hides the startup exception.
            try { Serilog.Log.Fatal(ex, "Garbebex.Server falló al arrancar"); }
            catch { Console.Error.WriteLine($"Garbebex.Server falló al arrancar: {ex}"); }
            // Rethrowing keeps a nonzero exit, so the Windows service manager or the console
            // caller sees the failure instead of a clean shutdown.
            throw;
        }
        finally
        {
            // Flushes buffered file output on both normal shutdown and crash. Without it the last
            // lines, including the fatal entry, can be lost.
            Serilog.Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Expone la versión del ensamblado para capturarla en el banner de arranque.
    /// </summary>
    internal static string GetVersion() =>
        typeof(Program).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    /// <summary>
    /// Phase 5.11.G — lee <c>GARBEBEX_LOG_LEVEL</c> y devuelve el <see cref="LogEventLevel"/>
    /// equivalente. Acepta nombres case-insensitive de Serilog (Verbose, Debug,
    /// Information, Warning, Error, Fatal). Retorna null si la env var no está
    /// seteada o el valor es inválido — el caller cae al default de appsettings.json.
    /// </summary>
    internal static LogEventLevel? ParseLogLevelOverride(string? raw)
    {
        // Null, empty or whitespace input returns null so the caller keeps the configured level.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Enum.TryParse also accepts numeric strings, so "1" maps to the level with that
        // underlying value. Unknown names give null.
        return Enum.TryParse<LogEventLevel>(raw, ignoreCase: true, out var level) ? level : null;
    }

    /// <summary>
    /// Phase 8.1 — resuelve el path donde Serilog escribe el log persistente.
    ///
    /// Orden de preferencia:
    ///   1. <c>GARBEBEX_LOGS_PATH</c> env var (override absoluto del operador).
    ///   2. <c>%ProgramData%\Garbebex\logs\server\server.log</c>.
    ///   3. <c>%APPDATA%\Garbebex\logs\server\server.log</c>.
    ///   4. <c>%TEMP%\Garbebex\logs\server\server.log</c>.
    ///   5. <c>%TEMP%\garbebex-fallback.log</c> (último recurso).
    /// </summary>
    internal static string ResolveLogsPath()
    {
        // The override is a full file path, not a folder. It is used only when its parent
        // directory can be created; otherwise the standard roots are tried.
        var envOverride = Environment.GetEnvironmentVariable("GARBEBEX_LOGS_PATH");
        if (!string.IsNullOrWhiteSpace(envOverride) && TryEnsureDirectory(envOverride))
            return envOverride;

        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Path.GetTempPath(),
        };

        // Roots are tried in order ProgramData, AppData, Temp. The first one where the
        // Garbebex\logs\server directory can be created wins, for example
        // ProgramData\Garbebex\logs\server\server.log.
        foreach (var root in candidates)
        {
            // A special folder can come back empty for service accounts or on other platforms.
            // Skipping it avoids combining a relative path under the working directory.
            if (string.IsNullOrEmpty(root)) continue;
            var path = Path.Combine(root, "Garbebex", "logs", "server", "server.log");
            if (TryEnsureDirectory(path))
                return path;
        }

        // The last resort writes straight into the temp folder, where no subdirectory needs
        // creating.
        return Path.Combine(Path.GetTempPath(), "garbebex-fallback.log");
    }

    /// <summary>
    /// This returns true when the parent directory of filePath exists or was just created. It does
    /// not check that the file itself can be written. A path with no directory part returns false.
    /// </summary>
    private static bool TryEnsureDirectory(string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(dir)) return false;
            // CreateDirectory does nothing when the directory already exists, so a repeated
            // startup still succeeds.
            Directory.CreateDirectory(dir);
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }
}
