using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Guarda el JWT en %LOCALAPPDATA%\Garbebex\session.dat cifrado con DPAPI (CurrentUser). El estado
/// vive solo en el archivo, así cada diálogo puede crear su propia instancia.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiSessionStore : ISessionStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garbebex", "session.dat");

    public void SaveJwt(string jwt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(jwt), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, sealedBytes);
    }

    /// <summary>Un archivo ausente o que no se puede leer o descifrar cuenta como sin sesión.</summary>
    public string? LoadJwt()
    {
        try
        {
            var sealedBytes = File.ReadAllBytes(FilePath);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public void Clear() => File.Delete(FilePath);
}
