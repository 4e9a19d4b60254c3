using System.Reflection;
using System.Security.Cryptography;

namespace Garbebex.Auth.Licensing;

/// <summary>
/// Provee la clave pública RSA embebida en el ensamblado vía resource
/// <c>Garbebex.Auth.Licensing.PublicKey.pem</c>. La misma clave debe estar registrada
/// como <c>[CA]GARBEBEX_LICENSE_PUBKEY</c> via script <c>rotate-licensing-jwks.ps1</c>.
/// </summary>
public sealed class EmbeddedLicensingPublicKeyProvider : ILicensingPublicKeyProvider
{
    private const string EmbeddedResourceName = "Garbebex.Auth.Licensing.PublicKey.pem";
    /// <summary>
    /// The key is parsed once, on first access, and shared across threads; a missing resource
    /// throws on every access.
    /// </summary>
    private readonly Lazy<RSA> _rsa = new(LoadFromEmbedded, isThreadSafe: true);

    /// <inheritdoc />
    public RSA Rsa => _rsa.Value;

    private static RSA LoadFromEmbedded()
    {
        var asm = typeof(EmbeddedLicensingPublicKeyProvider).Assembly;
        using var stream = asm.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{EmbeddedResourceName}' no encontrado en {asm.GetName().Name}.");

        using var reader = new StreamReader(stream);
        var pem = reader.ReadToEnd();

        var rsa = RSA.Create();
        // ImportFromPem throws if the text holds no PEM block it can import as an RSA key.
        rsa.ImportFromPem(pem);
        return rsa;
    }
}
