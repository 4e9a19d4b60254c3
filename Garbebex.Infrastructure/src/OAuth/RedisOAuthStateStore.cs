/*
 * Keeps OAuth state tokens in Redis as single-use records. SaveAsync serializes an
 * OAuthStateRecord to JSON and writes it under the prefixed key from Key with an expiry.
 * ConsumeAsync later reads and removes that same key in one step, returning the record or null.
 */
using System.Text.Json;
using Garbebex.Auth.OAuth;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Garbebex.Infrastructure.OAuth;

/// <summary>
/// Redis-backed OAuth state store.  Each state token is stored as a JSON blob
/// under <c>oauth:state:&lt;token&gt;</c> with a TTL.  Consult
/// <see cref="IOAuthStateStore.ConsumeAsync"/> for the single-use guarantee.
/// </summary>
public sealed class RedisOAuthStateStore : IOAuthStateStore
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<RedisOAuthStateStore> _logger;

    public RedisOAuthStateStore(
        IConnectionMultiplexer redis,
        ILogger<RedisOAuthStateStore> logger)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private static string Key(string state) => "oauth:state:" + state;

    public async Task SaveAsync(string state, OAuthStateRecord record, TimeSpan ttl, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        ArgumentNullException.ThrowIfNull(record);
        cancellationToken.ThrowIfCancellationRequested();

        var db = _redis.GetDatabase();
        var json = JsonSerializer.Serialize(record);
        // StringSetAsync overwrites any value already under the key and resets its expiry, so
        // saving the same token twice keeps only the latest record.
        await db.StringSetAsync(Key(state), json, ttl).ConfigureAwait(false);
        _logger.LogDebug("oauth_state_saved state={State} ttl_seconds={Ttl}", state, ttl.TotalSeconds);
    }

    public async Task<OAuthStateRecord?> ConsumeAsync(string state, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        cancellationToken.ThrowIfCancellationRequested();

        var db = _redis.GetDatabase();
        // GETDEL reads and deletes atomically, so of two concurrent consumers of the same token
        // only one gets the value; the other sees a miss and receives null.
        var value = await db.StringGetDeleteAsync(Key(state)).ConfigureAwait(false);

        if (value.IsNullOrEmpty)
        {
            _logger.LogDebug("oauth_state_miss state={State}", state);
            return null;
        }

        try
        {
            // The key is already deleted here, so a malformed payload cannot be retried; the catch
            // logs it and returns null like a miss. A stored JSON null deserializes to null and is
            // logged as <null>.
            var record = JsonSerializer.Deserialize<OAuthStateRecord>((string)value!);
            _logger.LogDebug(
                "oauth_state_consumed state={State} machine_id={MachineId}",
                state,
                record?.MachineId ?? "<null>");
            return record;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "oauth_state_malformed state={State}", state);
            return null;
        }
    }
}
