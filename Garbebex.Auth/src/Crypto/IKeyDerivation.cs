namespace Garbebex.Auth.Crypto;

/// <summary>
/// KDF reusable para derivar claves simétricas desde passphrases.
/// </summary>
public interface IKeyDerivation
{
    /// <summary>
    /// Deriva <paramref name="outputLen"/> bytes a partir de la passphrase + salt.
    /// Mismo input → mismo output (determinista).
    /// </summary>
    byte[] DeriveKey(string passphrase, byte[] salt, int outputLen);
}
