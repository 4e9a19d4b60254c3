using System;

namespace Garbebex.Desktop.Models.Api;

/// <summary>
/// Every member is nullable, so callers must handle any field missing from the response.
/// </summary>
public sealed record LicensingStatusDto
{
    public string? Status { get; init; }

    public string? Plan { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public int? DaysUntilExpiry { get; init; }

    public int? GraceDaysRemaining { get; init; }

    public string? LastError { get; init; }

    public string? Warning { get; init; }
}
