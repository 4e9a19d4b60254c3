/*
 * Exposes one RSA instance through the Rsa property.
 */
using System.Security.Cryptography;

namespace Garbebex.Auth.Licensing;

public interface ILicensingPublicKeyProvider
{
    RSA Rsa { get; }
}
