/*
 * Hashes passwords with Argon2id and encodes the result as a self-describing PHC string that
 * carries the version, cost parameters, salt and digest. Hash reads the current options, validates
 * them, generates a fresh salt and formats the string. Verify parses a stored string and
 * recomputes the digest from the parameters inside it. NeedsRehash compares those stored
 * parameters with the current options.
 */
namespace Garbebex.Auth.Crypto;

using System.Globalization;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using Microsoft.Extensions.Options;

/// <summary>Proveedor de passwords usando Argon2id.</summary>
public sealed class Argon2idPasswordHasher : IPasswordHasher
{
    /// <summary>
    /// This version is written on the "v=" segment and must match exactly when parsing, so a string
    /// with any other version fails Verify and is reported by NeedsRehash.
    /// </summary>
    private const int Argon2Version = 19;
    public const string AlgorithmId = "argon2id";

    /// <summary>
    /// CurrentValue is read on every call, so reloaded configuration affects the next Hash or
    /// NeedsRehash without rebuilding the hasher.
    /// </summary>
    private readonly IOptionsMonitor<Argon2Options> _options;

    public Argon2idPasswordHasher(IOptionsMonitor<Argon2Options> options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public string Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var opts = _options.CurrentValue;
        ValidateOptions(opts);

        // A new random salt per call makes two hashes of the same password differ.
        var salt = RandomNumberGenerator.GetBytes(opts.SaltLengthBytes);
        var digest = ComputeDigest(password, salt, opts.MemoryKb, opts.Iterations, opts.Parallelism, opts.HashLengthBytes);
        return FormatPhc(opts.MemoryKb, opts.Iterations, opts.Parallelism, salt, digest);
    }

    public bool Verify(string password, string phcHash)
    {
        ArgumentNullException.ThrowIfNull(password);
        // A blank or malformed stored hash yields false instead of an exception, while a null
        // password still throws.
        if (string.IsNullOrWhiteSpace(phcHash)) return false;

        if (!TryParsePhc(phcHash, out var parsed)) return false;

        // Recompute using the parameters encoded in the stored hash — never the current options.
        var candidate = ComputeDigest(password, parsed.Salt, parsed.MemoryKb, parsed.Iterations, parsed.Parallelism, parsed.Digest.Length);
        // The comparison time does not depend on where the bytes first differ, and the candidate
        // already has the stored digest's length.
        return CryptographicOperations.FixedTimeEquals(candidate, parsed.Digest);
    }

    public bool NeedsRehash(string phcHash)
    {
        if (string.IsNullOrWhiteSpace(phcHash)) return true;
        if (!TryParsePhc(phcHash, out var parsed)) return true;

        var opts = _options.CurrentValue;
        // Salt length is not compared. For example, stored "m=65536,t=2,p=4" against an Iterations
        // option of 3 returns true.
        return parsed.MemoryKb != opts.MemoryKb
            || parsed.Iterations != opts.Iterations
            || parsed.Parallelism != opts.Parallelism
            || parsed.Digest.Length != opts.HashLengthBytes;
    }

    private static byte[] ComputeDigest(string password, byte[] salt, int memoryKb, int iterations, int parallelism, int hashLengthBytes)
    {
        var pwBytes = System.Text.Encoding.UTF8.GetBytes(password);
        using var argon2 = new Argon2id(pwBytes)
        {
            Salt = salt,
            MemorySize = memoryKb,
            Iterations = iterations,
            DegreeOfParallelism = parallelism,
        };
        // Hash passes HashLengthBytes here, and Verify passes the stored digest length, so old
        // hashes of another length still verify.
        return argon2.GetBytes(hashLengthBytes);
    }

    private static string FormatPhc(int memoryKb, int iterations, int parallelism, byte[] salt, byte[] digest)
    {
        // $argon2id$v=19$m=65536,t=3,p=4$<base64-salt>$<base64-hash>  (no padding — phc-string-format)
        var saltB64 = Base64NoPad(salt);
        var hashB64 = Base64NoPad(digest);
        // With the defaults this produces "$argon2id$v=19$m=65536,t=3,p=4$" followed by a
        // 22-character salt (16 bytes make 24 Base64 characters minus "==") and a 43-character
        // digest (32 bytes make 44 characters minus "=").
        return string.Create(
            CultureInfo.InvariantCulture,
            $"${AlgorithmId}$v={Argon2Version}$m={memoryKb},t={iterations},p={parallelism}${saltB64}${hashB64}");
    }

    private static void ValidateOptions(Argon2Options opts)
    {
        // Only Hash calls this, so a bad configuration surfaces when hashing, while Verify keeps
        // working from the stored parameters.
        if (opts.MemoryKb < 8) throw new InvalidOperationException("Argon2.MemoryKb mínimo 8 KB (RFC 9106).");
        if (opts.Iterations < 1) throw new InvalidOperationException("Argon2.Iterations debe ser ≥1.");
        if (opts.Parallelism < 1) throw new InvalidOperationException("Argon2.Parallelism debe ser ≥1.");
        if (opts.HashLengthBytes < 4) throw new InvalidOperationException("Argon2.HashLengthBytes debe ser ≥4.");
        if (opts.SaltLengthBytes < 8) throw new InvalidOperationException("Argon2.SaltLengthBytes debe ser ≥8.");
    }

    internal readonly record struct ParsedPhc(int MemoryKb, int Iterations, int Parallelism, byte[] Salt, byte[] Digest);

    internal static bool TryParsePhc(string phc, out ParsedPhc parsed)
    {
        parsed = default;
        if (string.IsNullOrEmpty(phc) || phc[0] != '$') return false;
        // The leading '$' makes the first token empty, so a well-formed string splits into exactly
        // six segments.
        var tokens = phc.Split('$');
        // tokens[0] = "", [1] = "argon2id", [2] = "v=19", [3] = "m=...,t=...,p=...", [4] = salt base64, [5] = hash base64
        if (tokens.Length != 6) return false;
        if (!string.IsNullOrEmpty(tokens[0])) return false;
        if (!string.Equals(tokens[1], AlgorithmId, StringComparison.Ordinal)) return false;
        if (!tokens[2].StartsWith("v=", StringComparison.Ordinal)) return false;
        if (!int.TryParse(tokens[2].AsSpan(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version)) return false;
        if (version != Argon2Version) return false;

        if (!TryParseParams(tokens[3], out var memoryKb, out var iterations, out var parallelism)) return false;

        byte[] salt, digest;
        try
        {
            salt = Base64NoPadDecode(tokens[4]);
            digest = Base64NoPadDecode(tokens[5]);
        }
        catch (FormatException)
        {
            return false;
        }

        if (salt.Length == 0 || digest.Length == 0) return false;
        parsed = new ParsedPhc(memoryKb, iterations, parallelism, salt, digest);
        return true;
    }

    private static bool TryParseParams(string raw, out int memoryKb, out int iterations, out int parallelism)
    {
        memoryKb = 0; iterations = 0; parallelism = 0;
        // m=65536,t=3,p=4
        var parts = raw.Split(',');
        if (parts.Length != 3) return false;
        if (!TryReadInt(parts[0], "m=", out memoryKb)) return false;
        if (!TryReadInt(parts[1], "t=", out iterations)) return false;
        if (!TryReadInt(parts[2], "p=", out parallelism)) return false;
        // These minimums mirror ValidateOptions, so a stored "m=4" or "p=0" counts as unparseable.
        if (memoryKb < 8 || iterations < 1 || parallelism < 1) return false;
        return true;
    }

    private static bool TryReadInt(string token, string prefix, out int value)
    {
        value = 0;
        if (!token.StartsWith(prefix, StringComparison.Ordinal)) return false;
        // The prefix check fixes the order of the segments: "t=3,m=65536,p=4" fails at parts[0].
        return int.TryParse(token.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static string Base64NoPad(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=');

    private static byte[] Base64NoPadDecode(string s)
    {
        if (string.IsNullOrEmpty(s)) throw new FormatException("Empty base64 segment.");
        // Restores the padding that FormatPhc strips: a length of 22 gives (4 - 2) % 4 = 2 '='
        // characters, and a length of 24 gives none. A remainder of 1 becomes three '=', which
        // FromBase64String rejects with the FormatException that TryParsePhc catches.
        var padded = s.PadRight(s.Length + ((4 - (s.Length % 4)) % 4), '=');
        return Convert.FromBase64String(padded);
    }
}
