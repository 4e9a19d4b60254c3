/*
 * Tests the hash-chained audit logs in Postgres. Events are appended to the auth, SOL and rules
 * chains through the application's DbContext, and each chain is verified. Then one row per table
 * is rewritten as the table owner with the user triggers disabled, and each verification must name
 * that row. A second test covers resetting the SOL chain. A third checks that preliquidación
 * metadata is canonicalized without collisions between a value containing separators and separate
 * keys.
 */
using System.Text.Json;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Audit;
using Garbebex.Infrastructure.Preliquidaciones;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Garbebex.Infrastructure.Tests.Database;

/// <summary>
/// The "db" collection shares the database fixture, and xUnit runs a collection's tests one at a
/// time.
/// </summary>
[Collection("db")]
public class AuditChainTests
{
    [Fact]
    public async Task Auth_sol_and_rules_chains_verify_and_report_the_row_tampered_by_an_update()
    {
        // Each test creates a new owner, and the DbContext is opened for that user.
        var owner = await DbFixture.NewUserAsync(UserRole.OWNER);
        await using var db = await DbFixture.AppAsync(owner);
        var auth = new PostgresAuthAuditLog(db, TimeProvider.System, NullLogger<PostgresAuthAuditLog>.Instance);
        var sol = new PostgresSolAuditLog(db, TimeProvider.System, NullLogger<PostgresSolAuditLog>.Instance);
        var rules = new PostgresRulesAuditLog(db, TimeProvider.System, NullLogger<PostgresRulesAuditLog>.Instance);

        // The first event's id is kept as the row to tamper with. Further events are appended
        // after it in each chain.
        var authId = (await auth.AppendAsync(new AuthEvent { EventType = AuthEventType.LOGIN_SUCCESS, UserId = owner, IpAddress = "127.0.0.1", PayloadJson = """{"b":1,"a":"x"}""" }, default)).Id;
        await auth.AppendAsync(new AuthEvent { EventType = AuthEventType.LOGOUT, UserId = owner }, default);
        var solId = (await sol.AppendAsync(new SolEvent { EventType = SolEventType.VAULT_INITIALIZED, UserId = owner, Operation = "init", PayloadJson = """{"kek_version":1}""" }, default)).Id;
        await sol.AppendAsync(new SolEvent { EventType = SolEventType.VAULT_UNLOCKED, UserId = owner }, default);
        var rulesId = (await rules.AppendAsync(new RulesEvent { EventType = RulesEventType.RULES_UPDATED, PayloadJson = """{"to":"2026.1.0"}""" }, default)).Id;
        await rules.AppendAsync(new RulesEvent { EventType = RulesEventType.RULES_ROLLED_BACK }, default);

        // Pairs each table with the row to tamper with and its chain verification, so the same
        // steps run over all three chains.
        var chains = new (string Table, long Id, Func<Task<HashChainVerification>> Verify)[]
        {
            ("auth_events", authId, () => auth.VerifyChainAsync(null, default)),
            ("sol_events", solId, () => sol.VerifyChainAsync(null, default)),
            ("rules_events", rulesId, () => rules.VerifyChainAsync(null, default)),
        };
        // All three chains must verify before any tampering. The table name is the failure
        // message.
        foreach (var c in chains)
            Assert.True((await c.Verify()).Valid, c.Table);

        // rules_events is append-only like the other chains: the app role can neither update nor delete a row.
        await Assert.ThrowsAsync<PostgresException>(() => db.Database.ExecuteSqlAsync($"UPDATE garbebex_core.rules_events SET hash = hash WHERE id = {rulesId}"));
        // Delete is refused just like update, both raising a PostgresException.
        await Assert.ThrowsAsync<PostgresException>(() => db.Database.ExecuteSqlAsync($"DELETE FROM garbebex_core.rules_events WHERE id = {rulesId}"));

        // The insert-only triggers refuse updates: the owner of the tables switches them off for the tampering.
        foreach (var c in chains)
            await DbFixture.ExecAsMigratorAsync($$"""
                BEGIN;
                ALTER TABLE garbebex_core.{{c.Table}} DISABLE TRIGGER USER;
                UPDATE garbebex_core.{{c.Table}} SET payload = '{"tampered":true}' WHERE id = @id;
                ALTER TABLE garbebex_core.{{c.Table}} ENABLE TRIGGER USER;
                COMMIT;
                """, new NpgsqlParameter("id", c.Id));

        foreach (var c in chains)
        {
            var v = await c.Verify();
            // After tampering, each chain must be invalid and BrokenAt must be exactly the
            // rewritten row's id.
            Assert.Equal((false, c.Id), (v.Valid, v.BrokenAt));
        }
    }

    [Fact]
    public async Task Sol_chain_reset_keeps_a_lone_genuine_event_and_clears_rows_that_never_linked()
    {
        var owner = await DbFixture.NewUserAsync(UserRole.OWNER);
        await using var db = await DbFixture.AppAsync(owner);
        var sol = new PostgresSolAuditLog(db, TimeProvider.System, NullLogger<PostgresSolAuditLog>.Instance);
        // The SOL table is emptied as the table owner, so the chain starts from genesis for this
        // test.
        await DbFixture.ExecAsMigratorAsync("""
            BEGIN;
            ALTER TABLE garbebex_core.sol_events DISABLE TRIGGER USER;
            DELETE FROM garbebex_core.sol_events;
            ALTER TABLE garbebex_core.sol_events ENABLE TRIGGER USER;
            COMMIT;
            """);

        await sol.AppendAsync(new SolEvent { EventType = SolEventType.VAULT_INITIALIZED, UserId = owner }, default);
        // A single genuine event is a valid chain, so the reset leaves it in place and reports
        // Reset false.
        Assert.False((await sol.ResetChainAsync(default)).Reset);

        // A second row on the genesis prev_hash leaves a chain that never linked: the reset clears it.
        await DbFixture.ExecAsMigratorAsync("""
            INSERT INTO garbebex_core.sol_events (event_type, user_id, payload, created_at, prev_hash, hash)
            SELECT event_type, user_id, payload, created_at, prev_hash, hash FROM garbebex_core.sol_events
            """);
        // Both the copied row and the original are deleted, so RowsDeleted is 2, not just the
        // duplicate.
        var reset = await sol.ResetChainAsync(default);
        Assert.Equal((true, 2L), (reset.Reset, reset.RowsDeleted));
    }

    [Fact]
    public void Preliquidacion_metadata_with_separators_in_a_value_hashes_apart_from_the_split_keys()
    {
        // The merged value embeds "&rules_version=2026.1", which a naive key=value&key=value join
        // would render the same as the split dictionary.
        var merged = new Dictionary<string, string> { ["regimen_renta"] = "PORCENTAJE_FIJO&rules_version=2026.1" };
        var split = new Dictionary<string, string> { ["regimen_renta"] = "PORCENTAJE_FIJO", ["rules_version"] = "2026.1" };

        Assert.NotEqual(PreliquidacionChainHasher.CanonicalMetadata(merged), PreliquidacionChainHasher.CanonicalMetadata(split));
        // Canonicalizing from the stored JSON must give the same form as canonicalizing the
        // dictionary, so rows read back from storage hash the same way they were written.
        Assert.Equal(PreliquidacionChainHasher.CanonicalMetadata(merged), PreliquidacionChainHasher.CanonicalFromStoredJson(JsonSerializer.Serialize(merged)));
    }
}
