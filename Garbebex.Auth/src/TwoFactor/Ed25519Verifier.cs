using System;
using NSec.Cryptography;

namespace Garbebex.Auth.TwoFactor;

/// <summary>Verificador Ed25519 del Two-Factor v2.0 de Garbebex Auth.
/// NSec maneja Ed25519 directo y permite importar pubkeys raw de 32 bytes sin envoltura DER.</summary>
public sealed class Ed25519Verifier : IEd25519Verifier
{
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// Wrong lengths return false before the import; null arguments throw instead.
    /// </summary>
    public bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(signature);

        if (publicKey.Length != 32) return false;
        if (signature.Length != 64) return false;

        try
        {
            // Importa la pubkey raw de 32 bytes.
            var pub = PublicKey.Import(Algorithm, publicKey, KeyBlobFormat.RawPublicKey);
            // Any import or verify failure returns false, so callers cannot tell a bad key from a
            // bad signature.
            return Algorithm.Verify(pub, message, signature);
        }
        catch (Exception)
        {
            // publicKey malformado o signature inválida -> inválido.
            return false;
        }
    }
}
