/*
 * Resolves a PEM trust-anchor path once, at construction. On the first Load it reads the bundle
 * and imports it into a certificate collection that every later call returns. A missing or
 * unreadable file yields an empty collection and a log entry instead of an exception. Disposal
 * releases only the certificates that were actually loaded.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Carga perezosa del PEM bundle de trust anchors. Thread-safe (Lazy&lt;T&gt;).
/// Si el archivo no está, devuelve colección vacía y deja un warning — el
/// verifier continuará funcionando (sólo sin validación de cadena).
///
/// Path resolution:
/// 1. config "Garbebex:ArchivoDigital:TruststorePath" → si existe, lo usa.
/// 2. ENV "GARBEBEX_ARCHIVO_TRUSTSTORE" → si existe, lo usa.
/// 3. Fallback: %ProgramFiles%\Garbebex\config\trusted-cas.pem.
/// </summary>
public sealed class TruststoreLoader : ITruststoreLoader, IDisposable
{
    private readonly ILogger<TruststoreLoader> _logger;
    private readonly Lazy<X509Certificate2Collection> _cache;
    /// <summary>
    /// Set by LoadInternal so Dispose can reach the certificates without reading the Lazy, which
    /// would trigger a load just to dispose it.
    /// </summary>
    private X509Certificate2Collection? _loaded;

    public string BundlePath { get; }

    public TruststoreLoader(
        IConfiguration cfg,
        ILogger<TruststoreLoader> logger)
    {
        _logger = logger;
        BundlePath = ResolveBundlePath(cfg);
        // Lazy's default thread-safe mode runs LoadInternal at most once, so this instance never
        // sees later edits to the bundle file.
        _cache = new Lazy<X509Certificate2Collection>(LoadInternal);
    }

    public X509Certificate2Collection Load() => _cache.Value;

    private X509Certificate2Collection LoadInternal()
    {
        var collection = new X509Certificate2Collection();
        if (!File.Exists(BundlePath))
        {
            _logger.LogWarning(
                "Truststore no encontrado en {Path}. Verifier opera en modo degradado (NO valida cadena). Reinstalar MSI o setear GARBEBEX_ARCHIVO_TRUSTSTORE.",
                BundlePath);
            _loaded = collection;
            return collection;
        }

        try
        {
            var pem = File.ReadAllText(BundlePath);
            collection.ImportFromPem(pem);
            _logger.LogInformation(
                "Truststore cargado: {Count} certs desde {Path}",
                collection.Count, BundlePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Truststore en {Path} corrupto — verifier opera en modo degradado",
                BundlePath);
            // Clearing after a failed import discards any certificates added before the error, so
            // a partly parsed bundle is never returned.
            collection.Clear();
        }

        _loaded = collection;
        return collection;
    }

    public void Dispose()
    {
        // This is null when Load was never called. After Dispose the collection is empty, so a
        // later Load returns the same, now empty, instance.
        if (_loaded is not null)
        {
            foreach (var c in _loaded)
            {
                c.Dispose();
            }
            _loaded.Clear();
        }
    }

    private static string ResolveBundlePath(IConfiguration cfg)
    {
        var configured = cfg["Garbebex:ArchivoDigital:TruststorePath"];
        // An empty string counts as unset at each step, so an empty config value falls through to
        // the environment variable and then to the Program Files default.
        if (!string.IsNullOrEmpty(configured))
        {
            return configured;
        }

        var env = Environment.GetEnvironmentVariable("GARBEBEX_ARCHIVO_TRUSTSTORE");
        if (!string.IsNullOrEmpty(env))
        {
            return env;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine(programFiles, "Garbebex", "config", "trusted-cas.pem");
    }
}
