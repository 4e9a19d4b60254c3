using Garbebex.Auth.TwoFactor;
using Garbebex.Domain.Services;

namespace Garbebex.Infrastructure.Rules;

/// <summary>
/// Verificador Ed25519 de los manifiestos de release contra la clave pública embebida.
/// La clave privada de releases no está en este repo: la embebida es la del stand-in de releases
/// (<c>stubs/releases/releases-signing.key</c>).
/// </summary>
public sealed class Ed25519SignatureVerifier : IReleaseSignatureVerifier
{
    private const string EmbeddedPublicKeyBase64 = "3YNXOsTBxKCqPliQ0SBGGXWyQi6ecQo51f6t/Pb9Zb8=";

    private readonly IEd25519Verifier _verifier;
    private readonly byte[] _publicKey;

    public Ed25519SignatureVerifier(IEd25519Verifier verifier, byte[] publicKey)
    {
        _verifier = verifier;
        _publicKey = publicKey;
    }

    public static Ed25519SignatureVerifier CreateWithEmbeddedKey() =>
        new(new Ed25519Verifier(), Convert.FromBase64String(EmbeddedPublicKeyBase64));

    public bool Verify(byte[] content, byte[] signature) => _verifier.Verify(_publicKey, content, signature);
}
