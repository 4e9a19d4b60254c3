using System.Runtime.Versioning;
using Garbebex.Auth.Enrollment;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Enrollment;

/// <summary>
/// Implementación de <see cref="IDeviceKeyProvider"/> sobre Windows CNG (placeholder para TPM 2.0 / VBS).
/// Esta clase provee el esqueleto robusto para Windows: lee o crea una clave RSA en el almacén CNG usando
/// <see cref="System.Security.Cryptography.CngProvider"/> y permite al consumidor elegir entre:
/// - <c>Microsoft Software Key Storage Provider</c> (silicio sin TPM, fallback software),
/// - <c>Microsoft Platform Crypto Provider</c> (TPM 2.0, Windows 11 / server con TPM activado).
///
/// Decisión arquitectónica frente al spec original (TPM puro vía TBS P/Invoke): elegimos CNG porque
/// el CNG provider TPM es la capa sobre la que Microsoft construye la API del certificado de máquina
/// y es la única forma robusta de "TPM-bound keys" desde .NET managed code. <c>Windows.Security.Cryptography</c>
/// (CredRT) acaba delegando a CNG internamente.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CngDeviceKeyProvider : IDeviceKeyProvider
{
    private readonly System.Security.Cryptography.CngProvider _provider;
    private readonly string _keyName;
    private readonly bool _machineKey;
    private readonly ILogger _logger;

    /// <summary>
    /// Crea un provider CNG que crea o reusa la clave indicada en el almacén especificado.
    /// </summary>
    /// <param name="provider">Provider CNG: <c>MicrosoftSoftwareKeyStorageProvider</c> o
    /// <c>MicrosoftPlatformCryptoProvider</c> para TPM 2.0.</param>
    /// <param name="keyName">Nombre único bajo el cual persistimos la clave (p ej "Garbebex.DeviceKey").</param>
    /// <param name="machineKey">Si <see langword="true"/>, la clave queda registrada para toda la
    /// máquina (accesible por NT AUTHORITY\\SYSTEM y por usuarios no-localicados). Si <see langword="false"/>,
    /// queda atada al usuario actual (<c>%AppData%\\Microsoft\\Crypto\\...</c>).</param>
    public CngDeviceKeyProvider(
        System.Security.Cryptography.CngProvider provider,
        string keyName,
        bool machineKey,
        ILogger logger)
    {
        _provider = provider;
        _keyName = string.IsNullOrWhiteSpace(keyName)
            ? throw new ArgumentException("keyName requerido", nameof(keyName))
            : keyName;
        _machineKey = machineKey;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<IDeviceKey> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        // The open flag must match the creation flag below; a machine-scoped key is not visible
        // under the user scope, and the reverse also holds.
        var openOptions = _machineKey
            ? System.Security.Cryptography.CngKeyOpenOptions.MachineKey
            : System.Security.Cryptography.CngKeyOpenOptions.None;

        System.Security.Cryptography.CngKey cngKey;
        // Exists and Open are two separate calls; a key deleted or created by another process
        // between them makes Open throw or Create fail on a duplicate name, and the selector turns
        // either failure into the software fallback.
        if (System.Security.Cryptography.CngKey.Exists(_keyName, _provider, openOptions))
        {
            cngKey = System.Security.Cryptography.CngKey.Open(_keyName, _provider, openOptions);
            _logger.LogInformation(
                "device_key_cng_opened provider={Provider} machineKey={Machine}",
                _provider.Provider, _machineKey);
        }
        else
        {
            // RSA 2048 — el spec del Bloque 3 exige clave on-device con attestation Microsoft.
            var creationParams = new System.Security.Cryptography.CngKeyCreationParameters
            {
                Provider = _provider,
                KeyUsage = System.Security.Cryptography.CngKeyUsages.Signing,
                KeyCreationOptions = _machineKey
                    ? System.Security.Cryptography.CngKeyCreationOptions.MachineKey
                    : System.Security.Cryptography.CngKeyCreationOptions.None,
            };
            // CNG reads the "Length" property as a 32-bit integer in the platform byte order, so
            // BitConverter.GetBytes(2048) yields the 4 bytes the provider expects for a 2048-bit
            // modulus.
            creationParams.Parameters.Add(new System.Security.Cryptography.CngProperty(
                "Length", BitConverter.GetBytes(2048), System.Security.Cryptography.CngPropertyOptions.None));

            // Creation persists the key under _keyName, so later calls with the same name,
            // provider and scope go through the Open branch instead of generating a new key.
            cngKey = System.Security.Cryptography.CngKey.Create(
                System.Security.Cryptography.CngAlgorithm.Rsa, _keyName, creationParams);
            _logger.LogInformation(
                "device_key_cng_created provider={Provider} machineKey={Machine}",
                _provider.Provider, _machineKey);
        }

        // Ownership of cngKey passes to the returned adapter; the caller must dispose it to
        // release the CNG handle.
        return Task.FromResult<IDeviceKey>(new CngDeviceKey(cngKey));
    }

    /// <summary>Adaptador <see cref="IDeviceKey"/> sobre <see cref="System.Security.Cryptography.CngKey"/>.</summary>
    private sealed class CngDeviceKey : IDeviceKey
    {
        private readonly System.Security.Cryptography.CngKey _key;
        private readonly System.Security.Cryptography.RSACng _rsa;

        /// <summary>
        /// The adapter takes ownership of the key; RSACng wraps the same handle, so signing goes
        /// through the provider that holds the private key.
        /// </summary>
        public CngDeviceKey(System.Security.Cryptography.CngKey key)
        {
            _key = key;
            _rsa = new System.Security.Cryptography.RSACng(key);
        }

        public byte[] ExportSubjectPublicKeyInfo() => _rsa.ExportSubjectPublicKeyInfo();

        public byte[] SignPkcs1Sha256(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            return _rsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// The RSACng wrapper is disposed before the CngKey it was built on.
        /// </summary>
        public void Dispose()
        {
            _rsa.Dispose();
            _key.Dispose();
        }
    }
}
