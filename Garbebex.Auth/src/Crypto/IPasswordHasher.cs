namespace Garbebex.Auth.Crypto;

/// <summary>
/// Hashes passwords to PHC strings; a true NeedsRehash after a successful Verify means the stored
/// hash should be replaced.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>Genera un hash nuevo con fresh salt y parámetros actuales. Formato PHC string.</summary>
    string Hash(string password);

    /// <summary>Verifica un password contra un hash PHC string. Constant-time. true si match.</summary>
    bool Verify(string password, string phcHash);

    /// <summary>True si el hash fue generado con parámetros más débiles que los actuales (debe re-hashearse en próximo login).</summary>
    bool NeedsRehash(string phcHash);
}
