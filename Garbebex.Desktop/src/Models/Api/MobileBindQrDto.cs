/*
 * Record read from the JSON relayUrl and sessionToken fields; both default to empty strings rather
 * than null.
 */
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record MobileBindQrDto
{
    [JsonPropertyName("relayUrl")] public string ServerUrl { get; init; } = string.Empty;

    [JsonPropertyName("sessionToken")] public string Token { get; init; } = string.Empty;
}
