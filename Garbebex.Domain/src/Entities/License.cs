/*
 * Holds one license: its Jti and Jwt strings, plan, status and validity times; only Status,
 * RenewedFromJti and UpdatedAt can change after initialization.
 */
namespace Garbebex.Domain.Entities;

public sealed class License
{
    public Guid Id { get; init; }
    public string Jti { get; init; } = string.Empty;
    public string Jwt { get; init; } = string.Empty;
    public string Plan { get; init; } = "FREE";
    public string Status { get; set; } = "active";
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string? RenewedFromJti { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
