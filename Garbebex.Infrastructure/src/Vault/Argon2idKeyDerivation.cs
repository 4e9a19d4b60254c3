using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using Garbebex.Auth.Crypto;
using Microsoft.Extensions.Options;

namespace Garbebex.Infrastructure.Vault;

/// <summary>
/// <see cref="IKeyDerivation"/> backed by Konscious.Security.Cryptography's
/// Argon2id implementation. Reads the current Argon2 parameters via
/// <see cref="IOptionsMonitor{TOptions}"/> on every call — params
/// must be tunable at runtime without an app restart.
///
/// The passphrase is NFKC-normalised before encoding so that visually identical
/// passphrases composed with different Unicode sequences (e.g. precomposed vs
/// decomposed Czech diacritics) derive the same key. The intermediate UTF-8
/// bytes are zeroed in <c>finally</c> — the <see cref="Argon2"/> class
/// takes <c>byte[]</c> only, so we cannot use <c>ReadOnlySpan&lt;char&gt;</c>
/// to skip the buffer entirely; best-effort zeroing closes the heap-exposure
/// window.
/// </summary>
public sealed class Argon2idKeyDerivation : IKeyDerivation
{
    private readonly IOptionsMonitor<Argon2Options> _options;

    public Argon2idKeyDerivation(IOptionsMonitor<Argon2Options> options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public byte[] DeriveKey(string passphrase, byte[] salt, int outputLen)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        ArgumentNullException.ThrowIfNull(salt);
        // Zero or negative lengths are rejected before any hashing work.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputLen);

        // Read once per call so a parameter change applies to the next derivation, and all three
        // settings in this call come from one consistent snapshot.
        var opts = _options.CurrentValue;

        // NFKC so visually identical passphrases composed differently (e.g.
        // precomposed vs decomposed Czech diacritics) derive the same key.
        var passphraseString = passphrase.Normalize(NormalizationForm.FormKC);
        var passwordBytes = Encoding.UTF8.GetBytes(passphraseString);

        try
        {
            using var hasher = new Argon2id(passwordBytes)
            {
                Salt = salt,
                DegreeOfParallelism = opts.Parallelism,
                MemorySize = opts.MemoryKb,
                Iterations = opts.Iterations,
            };
            // Same passphrase, salt, settings and length always give the same bytes; changing any
            // setting changes the key.
            return hasher.GetBytes(outputLen);
        }
        finally
        {
            // Runs on success and on any throw from Argon2id, so the UTF-8 copy of the passphrase
            // never outlives the call; the normalised string itself stays in managed memory and
            // cannot be wiped.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
