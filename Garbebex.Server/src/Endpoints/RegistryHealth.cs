/*
 * Two immutable records hold health snapshots: registry status with last heartbeat and its age,
 * and licensing status with plan, expiry and grace days.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;

namespace Garbebex.Server.Endpoints;

public sealed record RegistryHealth(
    string Status,
    DateTimeOffset? LastHeartbeatAt,
    long? SecondsSinceLastHeartbeat);

public sealed record LicensingHealth(
    string Status,
    string Plan,
    DateTimeOffset? ExpiresAt,
    int? DaysUntilExpiry,
    int? GraceDaysRemaining,
    string? Jti);
