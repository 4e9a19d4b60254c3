using System.Text.Json;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.Sunat;

/// <summary>
/// Resultado de un lookup SUNAT.
/// </summary>
public sealed record SunatRucLookupResult(SunatRucInfo? Info, bool FromCache, SunatRucLookupError Error);

public sealed record SunatRucInfo(
    string Ruc,
    string RazonSocial,
    string Estado,
    string Condicion,
    string? TipoContribuyente,
    string? NombreComercial,
    string? FechaInscripcion,
    string? DomicilioFiscal,
    DateTimeOffset FetchedAt);

/// <summary>
/// Convención de claves Redis para el subprocess Go (sunatscraping-go).
/// </summary>
public static class SunatRedisKeys
{
    /// <summary>
    /// Producer side of the scraper queue: LookupAsync pushes to the left of this list, so the
    /// scraper is expected to pop from the right for first-in, first-out order.
    /// </summary>
    public const string RucQueryQueue = "garbebex:sunat:ruc:query";
    /// <summary>
    /// One results list per RUC, so two concurrent lookups of the same RUC share a key and either
    /// caller may pop the other's reply.
    /// </summary>
    public static string RucResults(string ruc) => $"garbebex:sunat:ruc:results:{ruc}";
}
