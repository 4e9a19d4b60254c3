/*
 * Supplies a 2048-bit RSA device key stored on disk as unencrypted PKCS#8 at a path taken from the
 * licensing options. GetOrCreateAsync imports the file when it exists; otherwise it exports the
 * key of a newly created RSA instance and writes it. On Windows the file gets an ACL granting only
 * the current user; elsewhere it gets owner read/write mode. The returned adapter owns the RSA
 * instance, exports its SubjectPublicKeyInfo, signs with SHA-256 and PKCS#1 v1.5 padding, and
 * disposes the RSA when it is disposed.
 */
using Garbebex.Auth.Enrollment;
using Garbebex.Auth.Licensing;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Infrastructure.Enrollment;

/// <summary>
/// Proveedor de clave RSA 2048 persistida a disco (PKCS#8 raw, sin cifrado). Se usa
/// como fallback cuando TPM 2.0 / CNG no está disponible en Windows, o si no estamos sobre
/// Windows en absoluto (dev/test).
/// </summary>
public sealed class SoftwareDeviceKeyProvider : IDeviceKeyProvider
{
    private readonly string _keyFilePath;
    private readonly ILogger<SoftwareDeviceKeyProvider> _logger;

    /// <summary>
    /// Inicializa con la ruta obtenida del options; si el archivo no existe se genera al primer llamado.
    /// </summary>
    public SoftwareDeviceKeyProvider(IOptions<GarbebexLicensingOptions> options, ILogger<SoftwareDeviceKeyProvider> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The path is read once here, so later changes to the options are not seen.
        _keyFilePath = options.Value.DeviceKeyFilePath;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<IDeviceKey> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        // When the file exists, its key replaces this one on import; otherwise this instance's own
        // key is the one saved and returned.
        var rsa = System.Security.Cryptography.RSA.Create(2048);

        // Whether the file exists decides the branch: an existing file is never regenerated or
        // overwritten.
        if (File.Exists(_keyFilePath))
        {
            var keyBytes = File.ReadAllBytes(_keyFilePath);
            try
            {
                rsa.ImportPkcs8PrivateKey(keyBytes, out _);
                _logger.LogInformation("device_key_loaded path={Path}", _keyFilePath);
                return Task.FromResult<IDeviceKey>(new SoftwareDeviceKey(rsa));
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // The instance is not handed to an adapter on this path, so it is disposed here; a
                // corrupt file surfaces as InvalidOperationException instead of producing a new
                // key.
                rsa.Dispose();
                throw new InvalidOperationException(
                    $"La clave de dispositivo en '{_keyFilePath}' está corrupta o no es PKCS#8 válida.", ex);
            }
        }

        var fresh = rsa.ExportPkcs8PrivateKey();
        var dir = Path.GetDirectoryName(_keyFilePath);
        // A bare file name yields an empty directory, and the file is then written in the current
        // directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (OperatingSystem.IsWindows())
        {
            WriteRestrictedToCurrentUser(_keyFilePath, fresh);
        }
        else
        {
            File.WriteAllBytes(_keyFilePath, fresh);
            // Restricts the file to owner read and write, octal 0600.
            File.SetUnixFileMode(_keyFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        _logger.LogInformation("device_key_created path={Path}", _keyFilePath);
        return Task.FromResult<IDeviceKey>(new SoftwareDeviceKey(rsa));
    }

    [SupportedOSPlatform("windows")]
    private static void WriteRestrictedToCurrentUser(string path, byte[] bytes)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var security = new FileSecurity();
        // Inheritance is switched off and inherited rules are dropped, so the single rule below is
        // the only access granted.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(identity.User!, FileSystemRights.FullControl, AccessControlType.Allow));
        // FileMode.Create truncates any existing file, and the ACL is applied as the file is
        // created.
        using var stream = new FileInfo(path).Create(FileMode.Create, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, security);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Adaptador <see cref="IDeviceKey"/> sobre <see cref="System.Security.Cryptography.RSA"/>.</summary>
    private sealed class SoftwareDeviceKey : IDeviceKey
    {
        private readonly System.Security.Cryptography.RSA _rsa;

        /// <summary>
        /// The adapter takes ownership of the RSA instance.
        /// </summary>
        public SoftwareDeviceKey(System.Security.Cryptography.RSA rsa) => _rsa = rsa;

        public byte[] ExportSubjectPublicKeyInfo() => _rsa.ExportSubjectPublicKeyInfo();

        public byte[] SignPkcs1Sha256(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            return _rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Disposing the adapter releases the key; it must not be used afterward.
        /// </summary>
        public void Dispose() => _rsa.Dispose();
    }
}
