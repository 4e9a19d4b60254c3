namespace Garbebex.Auth.TwoFactor;

/// <summary>
/// Verifica firmas Ed25519 desconectadas.
/// </summary>
public interface IEd25519Verifier
{
    /// <summary>
    /// Verifica una firma Ed25519 contra un public key + mensaje. Retorna true si la firma
    /// es válida.
    /// </summary>
    bool Verify(byte[] publicKey, byte[] message, byte[] signature);
}
