namespace Garbebex.Auth.Crypto;

using System.Security.Cryptography;

/// <summary>
/// HKDF-SHA256 helper para derivar la KEK del DataVault.
/// </summary>
public static class HkdfHelper
{
    /// <summary>Info: tag del contexto.</summary>
    public const string SolVaultInfo = "garbebex-sol-vault-v1";

    /// <summary>Longitud de la KEK derivada (32 bytes / AES-256).</summary>
    public const int KekLengthBytes = 32;

    /// <summary>
    /// Deriva la KEK con HKDF-SHA256:
    /// <c>input = UTF-8(machineId) ‖ UTF-8(ownerSecret)</c>; <c>info = UTF-8(SolVaultInfo)</c>;
    /// <c>salt = salt (32 bytes)</c>;
    /// <c>length = 32</c>. Retorna <c>KEK</c> en bytes.
    /// </summary>
    public static byte[] DeriveKek(string machineId, string ownerSecret, byte[] salt)
    {
        ArgumentNullException.ThrowIfNull(machineId);
        ArgumentNullException.ThrowIfNull(ownerSecret);
        ArgumentNullException.ThrowIfNull(salt);
        // Fixed at 32 bytes, the same constant as the output length; any other size throws rather
        // than deriving.
        if (salt.Length != KekLengthBytes)
        {
            throw new ArgumentException(
                $"Salt debe ser {KekLengthBytes} bytes.",
                nameof(salt));
        }

        // The two inputs are joined with no separator or length prefix, so ("ab","c") and
        // ("a","bc") produce the same key material.
        var utf8MachineId = System.Text.Encoding.UTF8.GetBytes(machineId);
        // Normalizo el ownerSecret a NFKC (mitiga homoglyph attacks).
        var utf8Owner = System.Text.Encoding.UTF8.GetBytes(
            ownerSecret.Normalize(System.Text.NormalizationForm.FormKC));

        var combined = new byte[utf8MachineId.Length + utf8Owner.Length];
        try
        {
            Buffer.BlockCopy(utf8MachineId, 0, combined, 0, utf8MachineId.Length);
            Buffer.BlockCopy(utf8Owner, 0, combined, utf8MachineId.Length, utf8Owner.Length);

            // Changing this tag changes every derived key, so data sealed under the old tag no
            // longer opens.
            var info = System.Text.Encoding.UTF8.GetBytes(SolVaultInfo);
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                ikm: combined,
                outputLength: KekLengthBytes,
                salt: salt,
                info: info);
        }
        finally
        {
            // Clears the joined and owner buffers even when derivation throws; the machineId bytes
            // and the original strings are left alone.
            CryptographicOperations.ZeroMemory(combined);
            CryptographicOperations.ZeroMemory(utf8Owner);
        }
    }
}
