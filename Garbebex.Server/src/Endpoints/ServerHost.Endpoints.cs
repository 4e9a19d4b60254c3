/*
 * Immutable records hold health status for two-factor, database, cache, auth and audit checks.
 * AuthHealth nests the Argon2 and OAuth records, and takes the two-factor and audit records only
 * as optional trailing arguments that default to null.
 */
namespace Garbebex.Server.Endpoints;

public sealed record TwoFactorHealth(
    string Status,
    int DevicesRegistered,
    int PendingChallenges);

public sealed record DatabaseHealth(
    string Status,
    bool MigrationsApplied,
    int PendingMigrationsCount,
    string PostgresVersion,
    string Timescaledb);

/// <summary>
/// UsedMemoryBytes is nullable, so a cache report can leave memory usage unset.
/// </summary>
public sealed record CacheHealth(
    string Status,
    string RedisVersion,
    string MemuraiVersion,
    long? UsedMemoryBytes);

public sealed record AuthHealth(
    string Status,
    string PasswordHasher,
    Argon2Health Argon2,
    string JwtAlgorithm,
    string JwtIssuer,
    bool JwtKeyLoaded,
    OAuthHealth OAuth,
    TwoFactorHealth TwoFactor = null,
    AuditHealth Audit = null);

/// <summary>
/// ChainValid is a string rather than a bool, so it can hold more than a true or false result.
/// </summary>
public sealed record AuditHealth(
    string Status,
    long TotalEvents,
    string ChainValid);

public sealed record OAuthHealth(string Google);

public sealed record Argon2Health(
    int MemoryKb,
    int Iterations,
    int Parallelism);
