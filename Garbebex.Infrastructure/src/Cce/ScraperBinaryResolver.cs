namespace Garbebex.Infrastructure.Cce;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Resolver del binario <c>garbebex-scraper.exe</c> — convención estándar:
/// <c>{InstallDir}/scraper/garbebex-scraper.exe</c> bajo ProgramFiles\Garbebex.
/// Con override por config <c>Garbebex:Scraper:BinaryPath</c> o env <c>GARBEBEX_SCRAPER_BINARY</c>.
/// </summary>
public static class ScraperBinaryResolver
{
    /// <summary>
    /// Devuelve la primera ruta válida para <c>garbebex-scraper.exe</c> o null.
    /// Orden: config → env GARBEBEX_SCRAPER_BINARY → ProgramFiles\Garbebex\scraper → ProgramFiles\Garbebex\bin.
    /// </summary>
    public static string? Resolve(IConfiguration cfg)
    {
        var fromCfg = cfg["Garbebex:Scraper:BinaryPath"];
        // An override pointing at a nonexistent file is skipped silently, and the next source is
        // tried.
        if (!string.IsNullOrEmpty(fromCfg) && File.Exists(fromCfg)) return fromCfg;

        var fromEnv = Environment.GetEnvironmentVariable("GARBEBEX_SCRAPER_BINARY");
        if (!string.IsNullOrEmpty(fromEnv) && File.Exists(fromEnv)) return fromEnv;

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The "scraper" folder wins over "bin" when both contain the binary.
        foreach (var sub in new[] { "scraper", "bin" })
        {
            var candidate = Path.Combine(pf, "Garbebex", sub, "garbebex-scraper.exe");
            if (File.Exists(candidate)) return candidate;
        }

        // Null lets the caller choose how to fail; the sync runner throws at construction.
        return null;
    }
}
