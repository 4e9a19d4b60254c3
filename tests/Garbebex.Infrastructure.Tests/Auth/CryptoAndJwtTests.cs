/*
 * Tests the auth building blocks one at a time: the Argon2id password hasher, issuing and checking
 * JWTs, and the canonical JSON and timestamp formatting from the audit hash-chain namespace. Each
 * service gets its options through a monitor that always returns one fixed value. The JWT service
 * gets its time from a settable clock, so a test reaches expiry by moving the clock forward
 * instead of waiting.
 */
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Auth.Crypto;
using Garbebex.Auth.Jwt;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Garbebex.Infrastructure.Tests.Auth;

public class CryptoAndJwtTests
{
    /// <summary>
    /// Returns the same options object for any name and keeps no change listener, which is all a
    /// service needs when it only reads its options.
    /// </summary>
    private sealed class Monitor<T>(T value) : IOptionsMonitor<T>
    {
        public T CurrentValue => value;
        public T Get(string? name) => value;
        public IDisposable? OnChange(Action<T, string?> listener) => null;
    }

    /// <summary>
    /// Clock whose UTC time is whatever Now holds; setting Now forward is how the expiry case is
    /// reached.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Argon2id_verifies_only_the_hashed_password()
    {
        // A small memory size and a single iteration keep hashing fast; the assertions check only
        // the encoded prefix and the verify results, not the cost.
        var hasher = new Argon2idPasswordHasher(new Monitor<Argon2Options>(new Argon2Options { MemoryKb = 8192, Iterations = 1, Parallelism = 1 }));
        var hash = hasher.Hash("Contabilidad#2026");
        Assert.StartsWith("$argon2id$", hash);
        Assert.True(hasher.Verify("Contabilidad#2026", hash));
        // A one-character change must fail, so Verify checks the password against the stored hash
        // instead of accepting anything.
        Assert.False(hasher.Verify("Contabilidad#2027", hash));
    }

    [Fact]
    public void Jwt_round_trips_and_rejects_expired_and_foreign_tokens()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var clock = new Clock(DateTimeOffset.UtcNow);
        // Each key file name gives a separate service over the same fresh temp directory. The
        // directory starts empty, yet issuing succeeds, and a service on another file rejects the
        // token as invalid_signature.
        JwtService Service(string file) => new(new Monitor<JwtOptions>(new JwtOptions { KeyFile = Path.Combine(dir, file) }), clock, NullLogger<JwtService>.Instance);
        var jwt = Service("a.key");
        var user = new User { Id = Guid.NewGuid(), Email = "ana@estudio.pe", Role = UserRole.OWNER };
        var session = new Session { Id = Guid.NewGuid(), UserId = user.Id, DeviceKind = "desktop", ExpiresAt = clock.Now.AddHours(1) };

        var token = jwt.Issue(session, user);
        var ok = jwt.Validate(token);
        Assert.True(ok.IsValid);
        // The audience comes from the session's DeviceKind: desktop becomes the prefixed desktop
        // audience.
        Assert.Equal((session.Id, user.Id, "garbebex-desktop"), (ok.SessionId!.Value, ok.UserId!.Value, ok.Audience));

        Assert.Equal("invalid_signature", Service("b.key").Validate(token).FailureReason);
        Assert.Equal("malformed", jwt.Validate("no-es-un-jwt").FailureReason);
        // Only the clock moves; two hours after issue, the same token string is reported expired.
        clock.Now = clock.Now.AddHours(2);
        Assert.Equal("expired", jwt.Validate(token).FailureReason);
    }

    [Fact]
    public void Canonical_payload_sorts_keys_and_ignores_insertion_order()
    {
        // Keys are ordered ordinally, so uppercase Z sorts before lowercase a. Null is written as
        // JSON null and numbers stay unquoted.
        var a = CanonicalPayloadFormatter.CanonicalizeFields(new Dictionary<string, object?> { ["b"] = 1, ["a"] = "x", ["Z"] = null });
        var b = CanonicalPayloadFormatter.CanonicalizeFields(new Dictionary<string, object?> { ["Z"] = null, ["a"] = "x", ["b"] = 1 });
        Assert.Equal("{\"Z\":null,\"a\":\"x\",\"b\":1}", a);
        Assert.Equal(a, b);
        // The value is converted to UTC and written with seven fractional digits and a Z: 22:04:05
        // at UTC-5 becomes 03:04:05 on the following day.
        Assert.Equal("2026-01-02T03:04:05.0000000Z", CanonicalPayloadFormatter.FormatTimestamp(new DateTimeOffset(2026, 1, 1, 22, 4, 5, TimeSpan.FromHours(-5))));
    }
}
