/*
 * Resolves an 11-digit RUC to taxpayer data, first from the database cache and otherwise by
 * pushing a JSON query onto a Redis list for an external scraper. It then polls a per-RUC result
 * list for up to 30 seconds. A successful answer is upserted into the cache with a 30-day expiry
 * and returned, while cache hits are flagged FromCache. Timeouts, scraper errors and unreadable
 * payloads come back as a null Info with an error code rather than an exception, and cancellation
 * propagates from the polling loop.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Sunat;

public sealed class SunatRucService : ISunatRucService
{
    private static readonly Regex RucPattern = new Regex("^[0-9]{11}$", RegexOptions.Compiled);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(30);
    private static readonly TimeSpan ScraperTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The snake_case policy maps RazonSocial to "razon_social" in both directions, so the
    /// scraper's JSON keys must follow that form. Null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ISunatRucCacheRepo _cache;
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<SunatRucService> _log;
    private readonly TimeProvider _clock;

    public SunatRucService(ISunatRucCacheRepo cache, IConnectionMultiplexer redis, ILogger<SunatRucService> log, TimeProvider clock)
    {
        _cache = cache;
        _redis = redis;
        _log = log;
        _clock = clock;
    }

    public async Task<SunatRucLookupResult> LookupAsync(string ruc, bool force, CancellationToken ct)
    {
        // The format is checked before any cache or Redis access, so "123" or a 10-digit value
        // returns InvalidRuc without queuing anything.
        if (string.IsNullOrEmpty(ruc) || !RucPattern.IsMatch(ruc))
        {
            return new SunatRucLookupResult(null, false, SunatRucLookupError.InvalidRuc);
        }

        var now = _clock.GetUtcNow();

        // Passing force skips only the cache read; the fresh scraper result is still upserted
        // below.
        if (!force)
        {
            var cached = await _cache.GetAsync(ruc, ct).ConfigureAwait(false);
            // The expiry is checked again against the injected clock, because the repository
            // filters with the system clock.
            if (cached is not null && cached.ExpiresAt > now)
            {
                _log.LogInformation("RUC {Ruc} servido del cache (FetchedAt={FetchedAt})", ruc, cached.FetchedAt);
                return new SunatRucLookupResult(ToInfo(cached), true, SunatRucLookupError.None);
            }
        }

        var db = _redis.GetDatabase();
        var query = JsonSerializer.Serialize(new ScraperQueryDto { Ruc = ruc }, JsonOpts);
        var resultsKey = SunatRedisKeys.RucResults(ruc);

        _log.LogInformation("RUC {Ruc} cache miss/force={Force} — encolando scraper Go", ruc, force);

        await db.ListLeftPushAsync(SunatRedisKeys.RucQueryQueue, query).ConfigureAwait(false);

        // The answer is awaited on a list keyed by the RUC alone, not by this request. A null here
        // means the 30-second deadline passed with nothing on that list.
        var raw = await BrpopWithTimeoutAsync(db, resultsKey, ScraperTimeout, ct).ConfigureAwait(false);
        if (raw is null)
        {
            _log.LogWarning("RUC {Ruc} scraper timeout ({Timeout})", ruc, ScraperTimeout);
            return new SunatRucLookupResult(null, false, SunatRucLookupError.Timeout);
        }

        ScraperResultDto? result;
        try
        {
            result = JsonSerializer.Deserialize<ScraperResultDto>(raw, JsonOpts);
        }
        catch (JsonException ex)
        {
            _log.LogError(ex, "RUC {Ruc} scraper payload malformado: {Raw}", ruc, raw);
            return new SunatRucLookupResult(null, false, SunatRucLookupError.PortalChanged);
        }

        if (result is null)
        {
            return new SunatRucLookupResult(null, false, SunatRucLookupError.PortalChanged);
        }

        // A non-empty Error takes precedence over any Info. Codes outside the four listed, for
        // example "rate_limited", map to SunatUnavailable.
        if (!string.IsNullOrEmpty(result.Error))
        {
            var err = result.Error switch
            {
                "invalid_ruc" => SunatRucLookupError.InvalidRuc,
                "ruc_not_found" => SunatRucLookupError.NotFound,
                "captcha_required" => SunatRucLookupError.CaptchaRequired,
                "portal_changed" => SunatRucLookupError.PortalChanged,
                _ => SunatRucLookupError.SunatUnavailable,
            };
            _log.LogInformation("RUC {Ruc} scraper devolvió error={Error}", ruc, result.Error);
            return new SunatRucLookupResult(null, false, err);
        }

        if (result.Info is null)
        {
            return new SunatRucLookupResult(null, false, SunatRucLookupError.PortalChanged);
        }

        // FetchedAt and ExpiresAt both come from now, which was read before queuing. With a
        // 5-second scrape, the row therefore expires 30 days after the request started, not after
        // the answer arrived.
        var entity = new SunatRucCacheEntity
        {
            Ruc = ruc,
            RazonSocial = result.Info.RazonSocial,
            Estado = result.Info.Estado,
            Condicion = result.Info.Condicion,
            TipoContribuyente = result.Info.TipoContribuyente,
            NombreComercial = result.Info.NombreComercial,
            FechaInscripcion = result.Info.FechaInscripcion,
            DomicilioFiscal = result.Info.DomicilioFiscal,
            FetchedAt = now,
            ExpiresAt = now + CacheTtl,
        };
        await _cache.UpsertAsync(entity, ct).ConfigureAwait(false);
        _log.LogInformation("RUC {Ruc} scraping OK — razón social: {Razon}", ruc, entity.RazonSocial);
        return new SunatRucLookupResult(ToInfo(entity), false, SunatRucLookupError.None);
    }

    /// <summary>
    /// Polls with a non-blocking right pop every 100 ms until the deadline, which is measured on
    /// the system clock. An empty list yields null, and cancellation throws from either the token
    /// check or the delay.
    /// </summary>
    private static async Task<string?> BrpopWithTimeoutAsync(IDatabase db, string key, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var raw = await db.ListRightPopAsync(key).ConfigureAwait(false);
            if (!raw.IsNullOrEmpty)
            {
                return raw.ToString();
            }

            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        return null;
    }

    private static SunatRucInfo ToInfo(SunatRucCacheEntity e)
    {
        return new SunatRucInfo(
            e.Ruc, e.RazonSocial, e.Estado, e.Condicion,
            e.TipoContribuyente, e.NombreComercial, e.FechaInscripcion, e.DomicilioFiscal, e.FetchedAt);
    }

    /// <summary>DTOs alineados con el contrato del Go subprocess (sunatscraping-go).</summary>
    private sealed class ScraperQueryDto
    {
        /// <summary>
        /// Serialized with JsonOpts as a single "ruc" field.
        /// </summary>
        public string Ruc { get; set; } = string.Empty;
    }

    private sealed class ScraperResultDto
    {
        public string Ruc { get; set; } = string.Empty;
        public ScraperInfoDto? Info { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ScraperInfoDto
    {
        public string Ruc { get; set; } = string.Empty;
        public string RazonSocial { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public string Condicion { get; set; } = string.Empty;
        public string? TipoContribuyente { get; set; }
        public string? NombreComercial { get; set; }
        public string? FechaInscripcion { get; set; }
        public string? DomicilioFiscal { get; set; }
    }
}
