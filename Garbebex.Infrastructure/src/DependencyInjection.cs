/*
 * Builds the application's service container through IServiceCollection extension methods, one per
 * area: persistence, auth, Redis cache, machine id, registry client, vault and SUNAT integrations,
 * and the rules engine. Connection strings for PostgreSQL and Redis are resolved in a fixed order:
 * an environment variable, then a file under CommonApplicationData, then appsettings. Any string
 * that still holds a bootstrap placeholder token is rejected. Both steps run when the extension
 * method is called, so a bad value stops startup before the container is built. Argon2, JWT and
 * registry options are bound from appsettings and then patched from environment variables when
 * they are first resolved. Several methods TryAdd the system TimeProvider, so the first
 * registration wins whatever the call order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Garbebex.Auth;
using Garbebex.Auth.Audit;
using Garbebex.Domain.Preliquidaciones;
using Garbebex.Auth.Crypto;
using Garbebex.Auth.Jwt;
using Garbebex.Auth.Middleware;
using Garbebex.Auth.Vault;
using Garbebex.Domain;
using Garbebex.Domain.DataSource;
using Garbebex.Domain.Registry;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.ArchivoDigital;
using Garbebex.Infrastructure.ArchivoDigital.DropFolder;
using Garbebex.Infrastructure.Cache;
using Garbebex.Infrastructure.Cce;
using Garbebex.Infrastructure.ClienteApi;
using Garbebex.Infrastructure.Empresas;
using Garbebex.Infrastructure.Export;
using Garbebex.Infrastructure.MachineId;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Persistence.Repositories;
using Garbebex.Infrastructure.Preliquidaciones;
using Garbebex.Infrastructure.Registry;
using Garbebex.Infrastructure.Audit;
using Garbebex.Infrastructure.DataSource;
using Garbebex.Infrastructure.Rules;
using Garbebex.Infrastructure.Scraper;
using Garbebex.Infrastructure.Sire;
using Garbebex.Infrastructure.Sunat;
using Garbebex.Infrastructure.Vault;

namespace Garbebex.Infrastructure;

/// <summary>
/// Static extension class. Values read directly in a method body are read once, at registration
/// time: connection strings, the machine id file override, the scraper URL, the rules directory and
/// the rotation flag. Values read inside an options Configure lambda are read later, when the
/// options are first built.
/// </summary>
public static class DependencyInjection
{
    // Connection string resolution precedence:
    //   1. env var GARBEBEX_DB_CONNECTION
    //   2. file %ProgramData%\Garbebex\config\.garbebex-db-connection (written by
    //      scripts/bootstrap-postgres.ps1)
    //   3. appsettings ConnectionStrings:GarbebexDb
    private const string DbEnvVar = "GARBEBEX_DB_CONNECTION";
    private const string DbConfigKey = "GarbebexDb";

    // Optional separate connection string for the migration / bootstrap phase.
    private const string DbMigrationEnvVar = "GARBEBEX_DB_CONNECTION_MIGRATION";
    /// <summary>
    /// Looked up with GetConnectionString, so in appsettings it lives under
    /// ConnectionStrings:GarbebexDbMigration. It is consulted only after the migration environment
    /// variable and the migration file are empty.
    /// </summary>
    private const string DbMigrationConfigKey = "GarbebexDbMigration";

    /// <summary>
    /// Resolved by the same ResolveFrom precedence as the main database string: this environment
    /// variable, then the Redis connection file, then ConnectionStrings:GarbebexRedis.
    /// </summary>
    private const string RedisEnvVar = "GARBEBEX_REDIS_CONNECTION";
    private const string RedisConfigKey = "GarbebexRedis";

    /// <summary>
    /// Read only by AddGarbebexRules. A blank or unset value selects DefaultRulesDirectory.
    /// </summary>
    private const string RulesDirEnvVar = "GARBEBEX_RULES_DIR";

    /// <summary>
    /// Expression-bodied, so the path is recomputed on each access. CommonApplicationData is
    /// %ProgramData% on Windows and a platform-specific folder elsewhere.
    /// </summary>
    private static string DefaultDbConnectionFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Garbebex", "config", ".garbebex-db-connection");

    private static string DefaultDbMigrationConnectionFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Garbebex", "config", ".garbebex-db-connection-migration");

    private static string DefaultRedisConnectionFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Garbebex", "config", ".garbebex-redis-connection");

    private static string DefaultRulesDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "Garbebex", "rules", "current");

    /// <summary>
    /// Resolves and validates both connection strings before anything is registered. A missing or
    /// placeholder value therefore throws from this call and leaves no partial registrations
    /// behind.
    /// </summary>
    public static IServiceCollection AddGarbebexPersistence(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = ResolveConnectionString(configuration);
        ValidateConnectionString(connectionString);

        var migrationConnectionString = ResolveMigrationConnectionString(configuration);
        // The migration string is validated even when it falls back to the main string. In that
        // case the same value is simply checked twice.
        ValidateConnectionString(migrationConnectionString);

        // Both the context and its DbContextOptions are scoped, so options are rebuilt per scope
        // from the captured connectionString. Every scoped repository in a scope shares one
        // context instance.
        services.AddDbContext<GarbebexDbContext>(options =>
            options.UseNpgsql(connectionString, GarbebexDbContext.ConfigureNpgsqlMigrations),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        // Wrapping the string in a record lets consumers resolve the migration connection string
        // by type, separate from the one captured inside the DbContext options.
        services.AddSingleton(new MigrationConnectionString(migrationConnectionString));
        services.AddScoped<IDatabaseHealthService, DatabaseHealthService>();
        // Hosted service, so it runs when the host starts, not when this method is called. The
        // connection strings it sees were fixed above, at registration time.
        services.AddHostedService<DatabaseInitializer>();

        return services;
    }

    /// <summary>
    /// Registers the <c>Argon2Options</c>, <c>JwtOptions</c> and
    /// <c>GarbebexAuthOptions</c>, the persistence-backed auth repositories, and
    /// the <c>IAuthService</c>.
    /// </summary>
    public static IServiceCollection AddGarbebexAuth(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The Configure lambda runs when IOptions<Argon2Options> is first resolved. Environment
        // variables are read at that moment, not at registration time.
        services.AddOptions<Argon2Options>().Configure(options =>
        {
            // Binding first and overriding afterwards gives environment variables the last word. A
            // variable that is unset, non-numeric or not positive leaves the bound value in place.
            configuration.GetSection("Argon2").Bind(options);

#pragma warning disable ARGON2_CONFIG
            // Env var overrides take precedence over appsettings.
            ApplyIntEnvOverride("GARBEBEX_ARGON2_MEMORY_KB", v => options.MemoryKb = v);
            ApplyIntEnvOverride("GARBEBEX_ARGON2_ITERATIONS", v => options.Iterations = v);
            ApplyIntEnvOverride("GARBEBEX_ARGON2_PARALLELISM", v => options.Parallelism = v);
#pragma warning restore ARGON2_CONFIG
        });

        // Same pattern as Argon2: bind the Jwt section, then apply any valid environment values on
        // top when the options are first built.
        services.AddOptions<JwtOptions>().Configure(options =>
        {
            configuration.GetSection("Jwt").Bind(options);

#pragma warning disable JWT_CONFIG
            // Env var overrides. ENV values take precedence over appsettings.
            ApplyStringEnvOverride("GARBEBEX_JWT_ISSUER", v => options.Issuer = v);
            ApplyStringEnvOverride("GARBEBEX_JWT_AUDIENCE_DESKTOP", v => options.AudienceDesktop = v);
            ApplyStringEnvOverride("GARBEBEX_JWT_AUDIENCE_MOBILE", v => options.AudienceMobile = v);
            ApplyStringEnvOverride("GARBEBEX_JWT_KEY_FILE", v => options.KeyFile = v);
            // The helper only parses a positive double; each setter chooses the unit. For example,
            // GARBEBEX_JWT_SLIDE_DESKTOP_MINUTES=30 gives TimeSpan.FromMinutes(30), and
            // GARBEBEX_JWT_SESSION_MOBILE_DAYS=7 gives seven days.
            ApplyTimespanHoursEnvOverride("GARBEBEX_JWT_SESSION_DESKTOP_HOURS", v => options.SessionDurationDesktop = TimeSpan.FromHours(v));
            ApplyTimespanHoursEnvOverride("GARBEBEX_JWT_SLIDE_DESKTOP_MINUTES", v => options.SlideThresholdDesktop = TimeSpan.FromMinutes(v));
            ApplyTimespanHoursEnvOverride("GARBEBEX_JWT_SESSION_MOBILE_DAYS", v => options.SessionDurationMobile = TimeSpan.FromDays(v));
            ApplyTimespanHoursEnvOverride("GARBEBEX_JWT_SLIDE_MOBILE_DAYS", v => options.SlideThresholdMobile = TimeSpan.FromDays(v));
#pragma warning restore JWT_CONFIG
        });

        // Optional rotation at startup: con GARBEBEX_JWT_ROTATE_NOW=true se borra
        // el archivo de la clave de firma y se regenera en el próximo Issue.
        ApplyJwtKeyRotation(configuration);

        // Bound from appsettings only; no environment variable overrides apply to
        // GarbebexAuthOptions.
        services.AddOptions<GarbebexAuthOptions>().Configure(o =>
            configuration.GetSection("GarbebexAuth").Bind(o));

        // Hasher and JWT service are singletons. They receive their options through the options
        // system, so the Configure lambdas above run on first use.
        services.AddSingleton<IPasswordHasher, Argon2idPasswordHasher>();
        services.AddSingleton<IJwtService, JwtService>();
        // TryAdd keeps any TimeProvider registered earlier, for example a fake one added by tests
        // before this call.
        services.TryAddSingleton(TimeProvider.System);

        // Scoped repositories, resolved within the same scope as GarbebexDbContext from
        // AddGarbebexPersistence, so they share its unit of work.
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<ISessionRepository, SessionRepository>();
        services.AddScoped<IStudyInfoRepository, StudyInfoRepository>();
        services.AddScoped<Garbebex.Auth.Licensing.ILicenseRepository, LicenseRepository>();

        services.AddScoped<IAuthService, AuthService>();

        return services;
    }

    /// <summary>
    /// Null, empty or whitespace values are ignored. Any other value is passed to the setter
    /// exactly as read, without trimming.
    /// </summary>
    private static void ApplyStringEnvOverride(string envVar, Action<string> setter)
    {
        var raw = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            setter(raw);
        }
    }

    private static void ApplyTimespanHoursEnvOverride(string envVar, Action<double> setter)
    {
        var raw = Environment.GetEnvironmentVariable(envVar);
        if (string.IsNullOrWhiteSpace(raw)) return;
        // NumberStyles.Float with the invariant culture accepts "1.5" or "1e1" but rejects "1,5".
        // Zero, negatives and unparsable text are silently ignored, so the bound value stays.
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0)
        {
            setter(n);
        }
    }

    /// <summary>
    /// Deletes the signing-key file when GARBEBEX_JWT_ROTATE_NOW=true. Does NOT
    /// regenerate it eagerly — a fresh key is generated on the next Issue.
    /// </summary>
    private static void ApplyJwtKeyRotation(IConfiguration configuration)
    {
        // Runs immediately during AddGarbebexAuth, before any options are built. Only a
        // case-insensitive "true" triggers deletion; "1" or "yes" do nothing.
        var rotate = Environment.GetEnvironmentVariable("GARBEBEX_JWT_ROTATE_NOW");
        if (!string.Equals(rotate, "true", StringComparison.OrdinalIgnoreCase)) return;

        // The key path follows the same precedence JwtOptions would get: the environment variable,
        // then Jwt:KeyFile from appsettings, then a default under CommonApplicationData. This way
        // the deleted file is the one the JWT service is configured to read.
        var path = Environment.GetEnvironmentVariable("GARBEBEX_JWT_KEY_FILE")
            ?? configuration.GetSection("Jwt")["KeyFile"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Garbebex", "jwt-signing-key");

        try
        {
            if (File.Exists(path))
            {
                // Only IO and permission errors are caught and reported. Any other exception, such
                // as one from an invalid path, propagates out of AddGarbebexAuth.
                File.Delete(path);
                // Reported on the console because the service container and its logging are not
                // built yet at this point.
                Console.WriteLine($"[JWT rotation] borrado {path} — se regenera en el próximo Issue.");
            }
        }
        catch (IOException ex)
        {
            // The failure is reported but does not stop startup; the old key file remains in
            // place.
            Console.Error.WriteLine($"[JWT rotation] no se pudo borrar {path}: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            Console.Error.WriteLine($"[JWT rotation] sin permisos para borrar {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign. A sign only matters
    /// for rejection, though: "-1" and "0" fail the n &gt; 0 check and leave the bound value. For
    /// example, "65536" sets 65536.
    /// </summary>
    private static void ApplyIntEnvOverride(string envVar, Action<int> setter)
    {
        var raw = Environment.GetEnvironmentVariable(envVar);
        if (string.IsNullOrWhiteSpace(raw)) return;
        if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0)
        {
            setter(n);
        }
    }

    /// <summary>
    /// Resolves and validates the Redis string at registration time, like the database string, so a
    /// placeholder or missing value throws here.
    /// </summary>
    public static IServiceCollection AddGarbebexCache(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = ResolveRedisConnectionString(configuration);
        ValidateConnectionString(connectionString);

        // Singleton factory: the multiplexer is created and connects when first resolved, not
        // during this call. All consumers then share the one connection object.
        services.AddSingleton<StackExchange.Redis.IConnectionMultiplexer>(_ =>
        {
            var config = StackExchange.Redis.ConfigurationOptions.Parse(connectionString);
            // Keep the process bootable if Redis is unreachable at startup.
            config.AbortOnConnectFail = false;
            // Lets this multiplexer run commands that StackExchange.Redis marks as admin-only.
            // Without it those commands throw on the client side.
            config.AllowAdmin = true;
            return StackExchange.Redis.ConnectionMultiplexer.Connect(config);
        });

        // Singleton provider over the shared multiplexer. The health service is scoped and is
        // created per scope.
        services.AddSingleton<IRedisConnectionProvider, RedisConnectionProvider>();
        services.AddScoped<IRedisHealthService, RedisHealthService>();

        return services;
    }

    /// <summary>
    /// Registers <see cref="IMachineIdProvider"/> backed by the Windows
    /// hardware fingerprint. Windows only.
    /// </summary>
    public static IServiceCollection AddGarbebexMachineId(this IServiceCollection services)
    {
        // Checked at registration, so on any non-Windows host this method throws before adding any
        // service.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "AddGarbebexMachineId actualmente solo soporta Windows (WMI). " +
                "Para correr en otra plataforma, registrar manualmente una " +
                "implementación distinta de IHardwareFingerprint antes de " +
                "este método.");
        }

        // The machine id provider below resolves this fingerprint from the container, so any
        // replacement must be registered under IHardwareFingerprint.
        services.AddSingleton<IHardwareFingerprint, WindowsHardwareFingerprint>();

        // Allow tests to point the provider at another file via env var;
        // production hosts leave it unset and the provider uses its default.
        var machineIdFileOverride = Environment.GetEnvironmentVariable("GARBEBEX_MACHINE_ID_FILE");

        // A factory is used so the file override can be passed as a constructor argument. A blank
        // override becomes null, and the provider then falls back to its own default.
        services.AddSingleton<IMachineIdProvider>(sp => new MachineIdProvider(
            sp.GetRequiredService<IHardwareFingerprint>(),
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MachineIdProvider>>(),
            string.IsNullOrWhiteSpace(machineIdFileOverride) ? null : machineIdFileOverride));

        return services;
    }

    /// <summary>
    /// Registry client. Publica machine_id al Registry, lee el token de
    /// licencia del LicenseStorage y dispara heartbeats periódicos.
    ///
    /// Configuración vía env vars (override-sobre-appsettings):
    ///   GARBEBEX_REGISTRY_ENDPOINT          baseUrl del Registry.
    ///   GARBEBEX_REGISTRY_HEARTBEAT_INTERVAL_SECONDS  cadencia entre heartbeats.
    ///   GARBEBEX_REGISTRY_DISABLED          "true" para desactivar el Registry.
    /// </summary>
    public static IServiceCollection AddGarbebexRegistry(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Runs when RegistryOptions is first built. Environment values replace bound values only
        // when present and, for the interval, a positive integer.
        services.AddOptions<RegistryOptions>().Configure(options =>
        {
            configuration.GetSection("Registry").Bind(options);
            var envEndpoint = Environment.GetEnvironmentVariable("GARBEBEX_REGISTRY_ENDPOINT");
            // Properties are set by name through reflection. If RegistryOptions lacks a property
            // with that exact name, GetProperty returns null and the ! dereference throws while
            // the options are being built.
            if (!string.IsNullOrWhiteSpace(envEndpoint)) options.GetType().GetProperty("BaseUrl")!.SetValue(options, envEndpoint);
            var envInterval = Environment.GetEnvironmentVariable("GARBEBEX_REGISTRY_HEARTBEAT_INTERVAL_SECONDS");
            // int.TryParse returns false for a null string, so an unset variable is handled
            // without an extra null check.
            if (int.TryParse(envInterval, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var intervalSec) && intervalSec > 0)
            {
                options.GetType().GetProperty("HeartbeatIntervalSeconds")!.SetValue(options, intervalSec);
            }
            var envDisabled = Environment.GetEnvironmentVariable("GARBEBEX_REGISTRY_DISABLED");
            // Only a case-insensitive "true" disables the registry. Any other value leaves the
            // bound Disabled setting unchanged.
            if (string.Equals(envDisabled, "true", StringComparison.OrdinalIgnoreCase))
            {
                options.GetType().GetProperty("Disabled")!.SetValue(options, true);
            }
        });

        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        services.AddSingleton<INetworkInterfaceProvider, SystemNetworkInterfaceProvider>();
        services.AddSingleton<LocalIpCollector>();
        // The delegate looks up LicenseStorage each time it is invoked. GetService returns null
        // when the storage is not registered, and the ?. then yields null instead of throwing.
        services.AddSingleton<ILicenseTokenProvider>(sp => new RealLicenseTokenProvider(
            () => sp.GetService<Garbebex.Auth.Licensing.LicenseStorage>()?.Read()));
        // Registers RegistryHttpClient as a typed client: the container builds it transient, with
        // an HttpClient from IHttpClientFactory.
        services.AddHttpClient<IRegistryClient, RegistryHttpClient>();
        services.AddSingleton<IRegistryStateStore, RegistryStateStore>();
        // Hosted services are started in registration order, so RegistrationOrchestrator starts
        // before HeartbeatBackgroundService.
        services.AddHostedService<RegistrationOrchestrator>();
        services.AddHostedService<HeartbeatBackgroundService>();

        return services;
    }

    /// <summary>
    /// Registra los repos Vault + servicios orquestadores que dependen de
    /// <c>GarbebexDbContext</c>. Llamar después de
    /// <see cref="AddGarbebexPersistence"/> — el DbContext ya está registrado.
    /// </summary>
    public static IServiceCollection AddGarbebexVault(this IServiceCollection services)
    {
        // Repositories — scoped por request.
        services.AddScoped<IEmpresaRepository, EmpresaRepository>();
        // Scoped like the repositories in AddGarbebexAuth, so they share the scoped
        // GarbebexDbContext.
        services.AddScoped<IUserEmpresaAccessRepository, UserEmpresaAccessRepository>();
        services.AddScoped<ISolCredentialRepository, SolCredentialRepository>();
        services.AddScoped<IVaultConfigRepository, VaultConfigRepository>();

        // Preliquidaciones (IGV + Renta).
        services.AddScoped<IIgvCalculator, IgvCalculator>();
        services.AddScoped<IRentaCalculator, RentaCalculator>();
        // The calculators and the preliquidation service are all scoped, so one request gets one
        // consistent set.
        services.AddScoped<IPreliquidacionService, PreliquidacionService>();

        // RVIE / RCE local snapshot repositories.
        services.AddScoped<IRceRecordRepository, RceRecordRepository>();
        services.AddScoped<IRvieRecordRepository, RvieRecordRepository>();

        // DataSource abstraction: orchestrates SunatDirectaDataSource +
        // XmlCacheDataSource.
        services.AddSingleton<SourceBreakerRegistry>();
        // The breaker registry is a singleton, so its state outlives each scoped orchestrator and
        // data source.
        services.AddScoped<DataSourceOrchestrator>();
        // Both registrations are kept. IEnumerable<IDataSource> yields SunatDirectaDataSource then
        // XmlCacheDataSource, in that order. A single IDataSource resolves to the last one
        // registered, XmlCacheDataSource.
        services.AddScoped<IDataSource, SunatDirectaDataSource>();
        services.AddScoped<IDataSource, XmlCacheDataSource>();
        // Preliquidation reads go through the orchestrator-backed reader, not a repository
        // directly.
        services.AddScoped<IPreliquidacionDataReader, OrchestratorPreliquidacionReader>();

        // Verificador de credenciales SOL.
        services.AddScoped<ISolCredentialVerifier, SolCredentialVerifier>();

        // RUC cache repository + servicio, ambos scoped por request.
        services.AddScoped<ISunatRucCacheRepo, SunatRucCacheRepo>();
        services.AddScoped<ISunatRucService, SunatRucService>();

        // Vault status assembler — scoped.
        services.AddScoped<IVaultStatusProvider, VaultStatusProvider>();

        // The availability probe is registered on every platform. Only the seal provider below
        // depends on the operating system.
        services.AddSingleton<ITpmAvailabilityProbe, WmiTpmAvailabilityProbe>();
        // Decided once, at registration: Windows gets the platform crypto TPM provider, and any
        // other OS gets the unavailable provider.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<Garbebex.Auth.Vault.Tpm.ITpmSealProvider, Garbebex.Infrastructure.Vault.Tpm.WindowsPlatformCryptoTpmProvider>();
        }
        else
        {
            services.AddSingleton<Garbebex.Auth.Vault.Tpm.ITpmSealProvider, Garbebex.Infrastructure.Vault.Tpm.UnavailableTpmSealProvider>();
        }
        services.AddSingleton<IKeyDerivation, Argon2idKeyDerivation>();

        // Audit log + hash-chain admin: la misma instancia scoped sirve
        // ISolAuditLog e ISolAuditChainAdmin.
        services.AddScoped<Garbebex.Infrastructure.Audit.PostgresSolAuditLog>();
        // Forwarding both interfaces to the concrete registration is what yields one instance per
        // scope. AddScoped<ISolAuditLog, PostgresSolAuditLog> would instead create a separate
        // instance for each interface.
        services.AddScoped<ISolAuditLog>(sp => sp.GetRequiredService<Garbebex.Infrastructure.Audit.PostgresSolAuditLog>());
        services.AddScoped<ISolAuditChainAdmin>(sp => sp.GetRequiredService<Garbebex.Infrastructure.Audit.PostgresSolAuditLog>());

        services.AddSingleton<SolVaultService>();
        // The same forwarding, at singleton lifetime: ISolVault and SolVaultService resolve to one
        // shared object.
        services.AddSingleton<ISolVault>(sp => sp.GetRequiredService<SolVaultService>());
        services.AddScoped<IEmpresaService, EmpresaService>();

        // Unlock challenge flow: repo + singleton service.
        services.AddScoped<IVaultUnlockChallengeRepository, VaultUnlockChallengeRepository>();
        // TryAdd keeps an IEd25519Verifier registered earlier, such as a test double.
        services.TryAddSingleton<Garbebex.Auth.TwoFactor.IEd25519Verifier, Garbebex.Auth.TwoFactor.Ed25519Verifier>();
        services.AddSingleton<IVaultUnlockService, VaultUnlockService>();
        // Go launcher bootstrap.
        services.AddSingleton<IClienteApiBootstrapper, ClienteApiBootstrapperGoSpawn>();

        // HTTP client for SunatOAuth2Client with a 15-second per-call timeout.
        services.AddHttpClient<ISunatOAuth2Client, SunatOAuth2Client>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(15);
        });
        // Singleton token service. The OAuth2 client it depends on is a typed HTTP client,
        // registered transient.
        services.AddSingleton<ISireTokenService, SireTokenService>();

        // CCE login + session.
        services.AddSingleton<ICceLoginRunner, CceLoginRunner>();
        services.AddSingleton<ICceSessionService, CceSessionService>();

        // CCE sincronización + import enqueuer.
        services.AddSingleton<ICceSyncRunner, CceSyncRunner>();
        services.AddSingleton<ICceSyncService, CceSyncService>();
        // The CCE session, sync and enqueue services are singletons, so one instance of each is
        // shared across all requests.
        services.AddSingleton<ICceImportEnqueuer, RedisCceImportEnqueuer>();

        // XML importer: zip extractor, truststore loader, XML-DSig verifier,
        // UBL metadata parser and the scoped ingestor.
        services.AddSingleton<IZipExtractor, Garbebex.Infrastructure.ArchivoDigital.DropFolder.ZipExtractor>();

        // The zip extractor, truststore loader, signature verifier and metadata parser are
        // singletons. Only the ingestor that combines them is scoped.
        services.AddSingleton<ITruststoreLoader, TruststoreLoader>();
        services.AddSingleton<IXmlSignatureVerifier, XmlSignatureVerifier>();
        services.AddSingleton<IUblMetadataParser, UblMetadataParser>();
        services.AddScoped<IXmlIngestor, XmlIngestor>();

        // Publishers de eventos sobre Redis.
        services.AddSingleton<IXmlEventPublisher, RedisXmlEventPublisher>();
        // Event publishers are singletons and rely on the shared Redis multiplexer from
        // AddGarbebexCache.
        services.AddSingleton<ICceJobEventPublisher, RedisCceJobEventPublisher>();

        // Drop folder worker.
        services.AddSingleton<DropFolderWorker>();

        // Extractor de texto indexable.
        services.AddSingleton<IIndexableTextExtractor, Garbebex.Infrastructure.ArchivoDigital.IndexableTextExtractor>();

        // Cliente HTTP + manager del scraper local. Por defecto
        // 127.0.0.1:5102 con timeout corto (2 s).
        var scraperHealthUrl = Environment.GetEnvironmentVariable("GARBEBEX_SCRAPER_HEALTH_URL")
            ?? "http://127.0.0.1:5102";
        // The URL is read once, at registration. The configure action runs when an HttpClient is
        // created, so an invalid URL throws UriFormatException at that point, not during this
        // call.
        services.AddHttpClient<IScraperProcessManager, ScraperProcessManager>(client =>
        {
            client.BaseAddress = new Uri(scraperHealthUrl);
            client.Timeout = TimeSpan.FromSeconds(2);
        });

        // Sire import: enqueuer de jobs.
        services.AddSingleton<ISireImportEnqueuer, RedisSireImportEnqueuer>();

        // Sire job lifecycle: status query, cancel y lock por empresa.
        services.AddSingleton<ISireJobQueue, RedisSireJobQueue>();
        // Job queue and per-company lock are singletons, so every caller sees the same lock
        // handle.
        services.AddSingleton<ISireImportLock, RedisSireImportLock>();

        // XLSX streaming + Sire event broadcast.
        services.AddSingleton<IXlsxStreamExporter, XlsxStreamExporter>();
        // Singleton exporter and Sire event publisher.
        services.AddSingleton<ISireEventPublisher, RedisSireEventPublisher>();

        // Repeats the TryAdd so this method works even when called without AddGarbebexAuth or
        // AddGarbebexRegistry.
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);

        return services;
    }

    // RulesEngine ----------------------------------------------------------

    /// <summary>
    /// Registra el motor de reglas, el verificador de firmas de releases, el
    /// directorio de reglas, el applier de actualizaciones, el monitor de
    /// salud y el audit log de reglas.
    /// </summary>
    public static IServiceCollection AddGarbebexRules(this IServiceCollection services)
    {
        // RulesEngineService is registered concretely and IRulesEngine forwards to it, so both
        // resolve to one engine instance.
        services.AddSingleton<RulesEngineService>();
        services.AddSingleton<IRulesEngine>(sp => sp.GetRequiredService<RulesEngineService>());

        // The factory runs on first resolution, so the embedded key is loaded lazily, once per
        // container.
        services.AddSingleton<IReleaseSignatureVerifier>(_ =>
            Ed25519SignatureVerifier.CreateWithEmbeddedKey());

        // Read at registration. Whitespace or unset selects %ProgramData%\Garbebex\rules\current
        // via DefaultRulesDirectory.
        var rulesDirectoryEnv = Environment.GetEnvironmentVariable(RulesDirEnvVar);
        var rulesDirectory = string.IsNullOrWhiteSpace(rulesDirectoryEnv)
            ? DefaultRulesDirectory
            : rulesDirectoryEnv;
        // Wrapped in a record so the directory path can be resolved by type rather than as a raw
        // string.
        services.AddSingleton(new RulesDirectory(rulesDirectory));

        // Hosted service, so the engine is initialised when the host starts.
        services.AddHostedService<RulesEngineInitializer>();

        // Rules update applier.
        services.AddSingleton<IRulesUpdateApplier>(sp => new RulesUpdateApplier(
            sp.GetRequiredService<IRulesEngine>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RulesUpdateApplier>>(),
            sp.GetService<TimeProvider>(),
            sp.GetRequiredService<IServiceScopeFactory>()));

        // RulesHealthMonitor: singleton; no se registra como IHealthCheck.
        services.AddSingleton(sp => new RulesHealthMonitor(
            sp.GetRequiredService<IRulesEngine>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RulesHealthMonitor>>(),
            sp.GetRequiredService<IServiceScopeFactory>()));

        // Audit log de actualizaciones de reglas.
        services.AddScoped<PostgresRulesAuditLog>();
        // Forwarded so that IRulesAuditLog and PostgresRulesAuditLog share one instance per scope.
        services.AddScoped<IRulesAuditLog>(sp => sp.GetRequiredService<PostgresRulesAuditLog>());

        // Registration finishes before any factory runs. That lets RulesHealthMonitor's
        // GetRequiredService<TimeProvider> succeed even though this TryAdd comes after its
        // factory. It also means RulesUpdateApplier's GetService gets this provider unless another
        // was added first.
        services.TryAddSingleton(TimeProvider.System);

        return services;
    }

    /// <summary>
    /// Precedence: GARBEBEX_DB_CONNECTION, then the default connection file, then
    /// ConnectionStrings:GarbebexDb. If all are blank it throws, and the error message names the
    /// postgres bootstrap script.
    /// </summary>
    internal static string ResolveConnectionString(IConfiguration configuration)
    {
        return ResolveFrom(
            configuration,
            envVar: DbEnvVar,
            defaultFile: DefaultDbConnectionFile,
            configKey: DbConfigKey,
            bootstrapScriptName: "scripts/bootstrap-postgres.ps1");
    }

    /// <summary>
    /// Resolves the connection string used by the migration / bootstrap
    /// phase of <see cref="Garbebex.Infrastructure.Persistence.DatabaseInitializer"/>. Precedence:
    ///   1. env var GARBEBEX_DB_CONNECTION_MIGRATION
    ///   2. file %ProgramData%\Garbebex\config\.garbebex-db-connection-migration
    ///   3. appsettings ConnectionStrings:GarbebexDbMigration
    ///   4. fallback to <see cref="ResolveConnectionString"/>.
    /// </summary>
    internal static string ResolveMigrationConnectionString(IConfiguration configuration)
    {
        // Each migration source is tried in turn. The first value that is not blank or whitespace
        // wins.
        var env = Environment.GetEnvironmentVariable(DbMigrationEnvVar);
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env;
        }

        // Blank file contents or an unreadable file come back as null or empty, so resolution
        // moves on to appsettings.
        var fileResolved = TryReadConnectionFile(DefaultDbMigrationConnectionFile);
        if (!string.IsNullOrWhiteSpace(fileResolved))
        {
            return fileResolved;
        }

        var configResolved = configuration.GetConnectionString(DbMigrationConfigKey);
        if (!string.IsNullOrWhiteSpace(configResolved))
        {
            return configResolved;
        }

        // Reached only when all three migration sources are blank. For example, with only
        // GARBEBEX_DB_CONNECTION set, migration and runtime use the same string. If that is
        // missing too, ResolveConnectionString throws.
        return ResolveConnectionString(configuration);
    }

    /// <summary>
    /// Same precedence as the database string, using the Redis variable, file and key. The error
    /// message names the redis bootstrap script.
    /// </summary>
    internal static string ResolveRedisConnectionString(IConfiguration configuration)
    {
        return ResolveFrom(
            configuration,
            envVar: RedisEnvVar,
            defaultFile: DefaultRedisConnectionFile,
            configKey: RedisConfigKey,
            bootstrapScriptName: "scripts/bootstrap-redis.ps1");
    }

    /// <summary>
    /// Returns the first source that is not blank: environment variable, then file, then
    /// appsettings. The exception lists all three sources in that same order so an operator can fix
    /// whichever applies.
    /// </summary>
    private static string ResolveFrom(
        IConfiguration configuration,
        string envVar,
        string defaultFile,
        string configKey,
        string bootstrapScriptName)
    {
        var envResolved = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrWhiteSpace(envResolved))
        {
            return envResolved;
        }

        var fileResolved = TryReadConnectionFile(defaultFile);
        if (!string.IsNullOrWhiteSpace(fileResolved))
        {
            return fileResolved;
        }

        var configResolved = configuration.GetConnectionString(configKey);
        if (!string.IsNullOrWhiteSpace(configResolved))
        {
            return configResolved;
        }

        // Only thrown when every source is empty or whitespace. Values that are present but wrong
        // are not detected here; ValidateConnectionString checks only for placeholder tokens.
        throw new InvalidOperationException(
            "Connection string ausente. Opciones (en orden de preferencia):\n" +
            $"  1. env var {envVar}\n" +
            $"  2. archivo {defaultFile} (lo escribe {bootstrapScriptName})\n" +
            $"  3. ConnectionStrings:{configKey} en appsettings");
    }

    /// <summary>
    /// Returns the trimmed file contents, or null when the file is absent or cannot be read.
    /// Callers treat null and empty the same.
    /// </summary>
    private static string? TryReadConnectionFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // Trim strips the trailing newline most editors and scripts add. A file with only
            // whitespace becomes empty and is treated as absent.
            return File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Only access and IO errors fall back to null. Any other exception escapes to the
            // registering method.
            return null;
        }
    }

    // Tokens que el bootstrap script genera como placeholder. Si alguno
    // aparece en una connection string resuelta, el operador se olvidó de
    // setear la env var "real" antes de correr el host. Fallar explícito es
    // mejor que un timeout/auth-failed críptico de Npgsql/Redis.
    private static readonly string[] PlaceholderTokens =
    {
        "changeme",
        "REPLACE_ME",
        "TODO_PASSWORD",
    };

    /// <summary>
    /// Throws ArgumentNullException on null. Tokens are checked in array order, and the first match
    /// is named in the exception. For example, "Host=db;Password=ChangeMe" fails on "changeme"
    /// because the match ignores case.
    /// </summary>
    internal static void ValidateConnectionString(string connectionString)
    {
        ArgumentNullException.ThrowIfNull(connectionString);
        foreach (var token in PlaceholderTokens)
        {
            if (connectionString.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Connection string contiene placeholder '{token}'. " +
                    "Definir la env var correspondiente con la connection string real " +
                    "generada por el script de bootstrap apropiado.");
            }
        }
    }

    /// <summary>
    /// Registered as a singleton by AddGarbebexPersistence. Value is the already validated
    /// migration connection string.
    /// </summary>
    public sealed record MigrationConnectionString(string Value);

    /// <summary>
    /// Registered as a singleton by AddGarbebexRules. Path holds the rules directory resolved at
    /// registration time.
    /// </summary>
    public sealed record RulesDirectory(string Path);
}
