namespace Garbebex.Auth.Models.Audit;

/// <summary>Aggregate audit event counts: a total and the count for each event type.</summary>
public sealed record SolAuditStats(long TotalEvents, IReadOnlyDictionary<string, int> CountsByType);
