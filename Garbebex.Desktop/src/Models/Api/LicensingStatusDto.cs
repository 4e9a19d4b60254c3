/*
 * Immutable licensing status record whose fields map to snake_case JSON names through
 * JsonPropertyName; every member is nullable, so absent fields stay null.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record LicensingStatusDto
{
    /// <summary>
    /// Status is read from the JSON field named state, not status.
    /// </summary>
    [JsonPropertyName("state")] public string? Status { get; init; }

    public string? Plan { get; init; }

    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("days_until_expiry")] public int? DaysUntilExpiry { get; init; }

    [JsonPropertyName("grace_days_remaining")] public int? GraceDaysRemaining { get; init; }

    [JsonPropertyName("last_error")] public string? LastError { get; init; }

    public string? Warning { get; init; }
}
