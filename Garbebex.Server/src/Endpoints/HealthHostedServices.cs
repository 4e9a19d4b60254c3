/*
 * Immutable records that only carry health-report data: vault sealing with nested TPM state, rules
 * version and check results, recent errors, and audit totals nested under Sol.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// UnlockVia defaults to null, so callers may leave it out when constructing.
/// </summary>
public sealed record VaultHealth(
    string Status,
    DateTimeOffset? SealedAt,
    VaultTpmHealth Tpm,
    string? UnlockVia = null);

public sealed record VaultTpmHealth(
    bool Available,
    string Status,
    string ProviderName,
    DateTimeOffset? SealedAt = null);

public sealed record RulesHealth(
    string? Version,
    DateTimeOffset? AppliedAt,
    string? Status,
    DateTimeOffset? LastCheckAt,
    string? LastCheckResult);

public sealed record ErrorsHealth(
    long TotalLast24h,
    IReadOnlyList<ErrorsHealthItem> Last);

public sealed record ErrorsHealthItem(
    DateTimeOffset OccurredAt,
    string Level,
    string Source,
    string MessageRedacted,
    int Count);

public sealed record TopLevelAuditHealth(
    SolAuditHealth Sol);

/// <summary>
/// ChainValid is typed as object, so it accepts any value, not only a boolean.
/// </summary>
public sealed record SolAuditHealth(
    long TotalEvents,
    object ChainValid);
