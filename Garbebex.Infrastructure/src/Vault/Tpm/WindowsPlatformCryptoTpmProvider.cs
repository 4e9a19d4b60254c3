using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Garbebex.Auth.Vault.Tpm;
using Garbebex.Auth.Vault.Tpm.Exceptions;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Vault.Tpm;

/// <summary>
/// TPM provider for Windows: Platform Crypto Provider (NCrypt) for a persisted,
/// non-exportable RSA key, plus TBS raw commands (TPM2_PCR_Read) for PCR reads.
///
/// The PCR binding is enforced by this provider: the PCR digests captured at seal time
/// are stored in the sealed blob and compared against the current TPM PCR values before
/// every unseal. Only SHA256 PCR banks are read; if the TPM is not 2.0 or the PCRs
/// cannot be read, <see cref="ProbeAsync"/> reports unavailable.
///
/// SECURITY: the sealed payload is encrypted with NCryptEncrypt (RSA-OAEP SHA256) using
/// the persisted key. Unsealing requires the same TPM, the same key (key not deleted)
/// and the same PCR values. If the PCRs change, unseal fails with
/// <see cref="PcrMismatchException"/> and the operator must use the recovery passphrase.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatformCryptoTpmProvider : ITpmSealProvider
{
    // Blob format: [4B magic "LSV1"][1B version=1][2B kid_len][kid][12B iv][4B ct_len][ct][2B pcr_len][pcr_blob].
    // The "iv" is 12 zero bytes — NCryptEncrypt RSA-OAEP generates its own random internal padding;
    // the field is kept to leave the format versioned and allow future migration to another AEAD.
    private static readonly byte[] BlobMagic = "LSV1"u8.ToArray();
    private const byte BlobVersion = 1;
    private const int IvLength = 12;
    private const int KekLength = 32;

    // PCP key names: unique per seal to avoid collisions across machines
    // and simplify cleanup (delete the key by name). We use a GUID, not the KEK.
    private const string KeyNamePrefix = "Garbebex.SolVault.Kek";

    // PCRs measured by this provider — intersection between "useful for
    // disk binding" and "stable across benign BIOS updates": PCR 0 (BIOS),
    // PCR 7 (Secure Boot policy).
    private static readonly int[] SealedPcrIndices = { 0, 7 };

    private const ushort TPM_ST_NO_SESSIONS = 0x8001;
    private const uint TPM_CC_PCR_Read = 0x0000017E;
    private const ushort TPM_ALG_SHA256 = 0x000B;
    private const int Sha256DigestSize = 32;
    private const string BcryptSha256Algorithm = "SHA256";

    private readonly ILogger<WindowsPlatformCryptoTpmProvider> _logger;

    public WindowsPlatformCryptoTpmProvider(ILogger<WindowsPlatformCryptoTpmProvider> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<TpmCapability> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Probe());
    }

    private TpmCapability Probe()
    {
        // 1) Version via TBSIP (tbs.dll) — faster than going with NCryptOpenStorageProvider
        //    right away and distinguishes "TPM 1.2" from "TPM 2.0".
        var info = new NCryptInterop.TBS_DEVICE_INFO();
        uint infoResult;
        try
        {
            infoResult = NCryptInterop.Tbsi_GetDeviceInfo(
                (uint)Marshal.SizeOf<NCryptInterop.TBS_DEVICE_INFO>(),
                ref info);
        }
        catch (DllNotFoundException)
        {
            _logger.LogWarning("tbs.dll no disponible — TPM no presente.");
            return TpmCapability.Unavailable(TpmCapabilityStatus.NotPresent);
        }

        if (infoResult != 0)
        {
            _logger.LogWarning("Tbsi_GetDeviceInfo falló (0x{Result:X8}) — TPM no presente.", infoResult);
            return TpmCapability.Unavailable(TpmCapabilityStatus.NotPresent);
        }

        if (info.TpmVersion < 2)
        {
            _logger.LogWarning(
                "TPM versión {Version} (< 2.0) — no usable para EPIC-003.", info.TpmVersion);
            return TpmCapability.Unavailable(TpmCapabilityStatus.Version10);
        }

        // 2) NCrypt open: if it fails, the driver exists but the Platform Crypto Provider
        //    is not operational.
        NCryptInterop.NCryptProviderSafeHandle? provider = null;
        try
        {
            var status = NCryptInterop.NCryptOpenStorageProvider(
                out provider,
                NCryptInterop.MicrosoftPlatformCryptoProvider,
                0);

            if (status != NCryptInterop.ERROR_SUCCESS || provider == null || provider.IsInvalid)
            {
                _logger.LogWarning(
                    "NCryptOpenStorageProvider('{Provider}') falló (0x{Status:X8}) — Platform Crypto Provider no disponible.",
                    NCryptInterop.MicrosoftPlatformCryptoProvider,
                    status);
                return TpmCapability.Unavailable(TpmCapabilityStatus.ProviderUnavailable);
            }

            // 3) PCR read — without those we can't do the binding. If PCRs aren't
            //    readable, there's no point in sealing (we could not verify on unseal).
            IReadOnlyDictionary<int, byte[]> pcrs;
            try
            {
                pcrs = ReadPcrValues(SealedPcrIndices);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "TPM presente y provider OK pero la lectura de PCRs falló — se marca Disabled.");
                return TpmCapability.Unavailable(TpmCapabilityStatus.Disabled);
            }

            _logger.LogInformation(
                "TPM 2.0 disponible. Provider='{Provider}', PCRs leídos={Count}.",
                NCryptInterop.MicrosoftPlatformCryptoProvider,
                pcrs.Count);

            return new TpmCapability(
                TpmCapabilityStatus.Available,
                NCryptInterop.MicrosoftPlatformCryptoProvider,
                "2.0",
                pcrs);
        }
        finally
        {
            provider?.Dispose();
        }
    }

    /// <inheritdoc />
    public Task<byte[]> SealAsync(
        byte[] payload,
        IReadOnlyDictionary<int, byte[]> pcrPolicy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(pcrPolicy);
        cancellationToken.ThrowIfCancellationRequested();

        // The policy must contain exactly the fixed PCR set [0, 7] — critical consistency
        // between seal and unseal (the blob must contain the same PCRs in the same order).
        var callerIndices = pcrPolicy.Keys.OrderBy(k => k).ToArray();
        if (callerIndices.Length != SealedPcrIndices.Length ||
            !callerIndices.SequenceEqual(SealedPcrIndices))
        {
            throw new ArgumentException(
                $"pcrPolicy debe contener exactamente los índices {{{string.Join(", ", SealedPcrIndices)}}}; " +
                $"recibido {{{string.Join(", ", callerIndices)}}}.",
                nameof(pcrPolicy));
        }

        return Task.FromResult(Seal(payload, pcrPolicy));
    }

    private static byte[] Seal(byte[] payload, IReadOnlyDictionary<int, byte[]> pcrPolicy)
    {
        var keyName = $"{KeyNamePrefix}.{Guid.NewGuid():N}";
        var pcrBlob = SerializePcrPolicy(pcrPolicy);

        NCryptInterop.NCryptProviderSafeHandle? provider = null;
        NCryptInterop.NCryptKeySafeHandle? key = null;

        try
        {
            // 1) Open PCP.
            CheckStatus(
                NCryptInterop.NCryptOpenStorageProvider(
                    out provider,
                    NCryptInterop.MicrosoftPlatformCryptoProvider,
                    0),
                nameof(NCryptInterop.NCryptOpenStorageProvider));

            // 2) CreatePersistedKey RSA 2048.
            CheckStatus(
                NCryptInterop.NCryptCreatePersistedKey(
                    provider,
                    out key,
                    NCryptInterop.BCRYPT_RSA_ALGORITHM,
                    keyName,
                    0,
                    0x00000080), // NCRYPT_OVERWRITE_KEY_FLAG
                nameof(NCryptInterop.NCryptCreatePersistedKey));

            var keyLength = BitConverter.GetBytes(2048);
            CheckStatus(
                NCryptInterop.NCryptSetProperty(
                    key,
                    NCryptInterop.NCRYPT_LENGTH_PROPERTY,
                    keyLength,
                    keyLength.Length,
                    0),
                $"{nameof(NCryptInterop.NCryptSetProperty)}(Length)");

            // No PCR policy is attached to the key; the PCRs stored in the blob are
            // checked against the TPM on unseal.

            // 3) Finalize (here the key is materialized in the TPM as RSA non-exportable).
            CheckStatus(
                NCryptInterop.NCryptFinalizeKey(key, 0),
                nameof(NCryptInterop.NCryptFinalizeKey));

            // 4) Encrypt payload with the persisted key (RSA-OAEP SHA256, PAD_OAEP=4).
            var ciphertext = EncryptOaep(key, payload);

            // 5) Serialize the sealed blob (magic + kid + ct + pcr_blob).
            return WriteSealedBlob(keyName, ciphertext, pcrBlob);
        }
        finally
        {
            key?.Dispose();
            provider?.Dispose();
        }
    }

    /// <inheritdoc />
    public Task<byte[]> UnsealAsync(byte[] sealedBlob, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sealedBlob);
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(Unseal(sealedBlob));
    }

    private byte[] Unseal(byte[] sealedBlob)
    {
        // 1) Parse blob → kid, ciphertext, pcr_blob.
        var parsed = ReadSealedBlob(sealedBlob);

        // 2) Verify current PCRs against the ones stored in the blob.
        VerifyPcrsOrThrow(parsed.PcrBlob);

        // 3) Open the persisted key (the key already exists; we don't create or finalize).
        NCryptInterop.NCryptProviderSafeHandle? provider = null;
        NCryptInterop.NCryptKeySafeHandle? key = null;

        try
        {
            CheckStatus(
                NCryptInterop.NCryptOpenStorageProvider(
                    out provider,
                    NCryptInterop.MicrosoftPlatformCryptoProvider,
                    0),
                nameof(NCryptInterop.NCryptOpenStorageProvider));

            var openStatus = NCryptInterop.NCryptOpenKey(
                provider,
                out key,
                parsed.Kid,
                0,
                0);

            if (openStatus == unchecked((int)0x80090016) ||
                openStatus == unchecked((int)0x80090005))
            {
                throw new TpmKeyMissingException(
                    $"La NCrypt key '{parsed.Kid}' no existe (0x{openStatus:X8}) — TPM clear o cambio de hardware. " +
                    "El vault debe desbloquearse con recovery passphrase.");
            }
            CheckStatus(openStatus, nameof(NCryptInterop.NCryptOpenKey));

            // 4) Decrypt with the persisted key.
            return DecryptOaep(key, parsed.Ciphertext);
        }
        finally
        {
            key?.Dispose();
            provider?.Dispose();
        }
    }

    /// <summary>
    /// Reads the current PCRs and compares them against the ones stored in the sealed blob.
    /// If there is a mismatch, or the PCRs cannot be read, throws
    /// <see cref="PcrMismatchException"/> with the expected/observed values.
    /// </summary>
    private void VerifyPcrsOrThrow(byte[] pcrBlob)
    {
        var expected = DeserializePcrPolicy(pcrBlob);
        var expectedHex = expected.ToDictionary(
            kv => kv.Key,
            kv => Convert.ToHexString(kv.Value));

        Dictionary<int, byte[]> actual;
        try
        {
            actual = ReadPcrValues(SealedPcrIndices);
        }
        catch (Exception ex)
        {
            // Couldn't read — fail-safe: assume mismatch.
            _logger.LogWarning(ex,
                "No se pudieron leer los PCRs actuales del TPM — se trata como mismatch (fail-safe).");
            throw new PcrMismatchException(
                expectedHex,
                new Dictionary<int, string>());
        }

        var actualHex = actual.ToDictionary(kv => kv.Key, kv => Convert.ToHexString(kv.Value));

        // Compare digest by digest over the fixed PCR set, not the set the blob lists: a blob whose
        // PCR section was emptied or edited must not skip a PCR.
        var mismatched = false;
        foreach (var index in SealedPcrIndices)
        {
            if (!expected.TryGetValue(index, out var expectedValue) ||
                !actual.TryGetValue(index, out var observedValue) ||
                !CryptographicOperations.FixedTimeEquals(expectedValue, observedValue))
            {
                mismatched = true;
                break;
            }
        }

        if (mismatched)
        {
            _logger.LogWarning(
                "Los PCRs del TPM cambiaron respecto a la política sellada — se requiere reseal.");
            throw new PcrMismatchException(expectedHex, actualHex);
        }
    }

    /// <inheritdoc />
    public Task DeleteSealedKeyAsync(byte[] sealedBlob, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sealedBlob);
        cancellationToken.ThrowIfCancellationRequested();

        DeleteSealedKey(sealedBlob);
        return Task.CompletedTask;
    }

    private void DeleteSealedKey(byte[] sealedBlob)
    {
        var parsed = ReadSealedBlob(sealedBlob);

        NCryptInterop.NCryptProviderSafeHandle? provider = null;
        NCryptInterop.NCryptKeySafeHandle? key = null;

        try
        {
            CheckStatus(
                NCryptInterop.NCryptOpenStorageProvider(
                    out provider,
                    NCryptInterop.MicrosoftPlatformCryptoProvider,
                    0),
                nameof(NCryptInterop.NCryptOpenStorageProvider));

            var openStatus = NCryptInterop.NCryptOpenKey(provider, out key, parsed.Kid, 0, 0);

            if (openStatus == unchecked((int)0x80090016) ||
                openStatus == unchecked((int)0x80090005))
            {
                _logger.LogInformation(
                    "NCrypt key '{Kid}' ya no existe (0x{Status:X8}) — cleanup idempotente, nada que borrar.",
                    parsed.Kid,
                    openStatus);
                return;
            }

            CheckStatus(openStatus, nameof(NCryptInterop.NCryptOpenKey));

            CheckStatus(
                NCryptInterop.NCryptDeleteKey(key, 0),
                nameof(NCryptInterop.NCryptDeleteKey));

            // NCryptDeleteKey releases the handle on success — do not reuse it.
            key.SetHandleAsInvalid();

            _logger.LogInformation("NCrypt key '{Kid}' borrada del TPM.", parsed.Kid);
        }
        finally
        {
            key?.Dispose();
            provider?.Dispose();
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<int, byte[]>> ReadPcrValuesAsync(
        int[] pcrIndices,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pcrIndices);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyDictionary<int, byte[]>>(ReadPcrValues(pcrIndices));
    }

    private static Dictionary<int, byte[]> ReadPcrValues(int[] pcrIndices)
    {
        // PCRs are read by submitting raw TPM2_PCR_Read commands through TBS,
        // which asks the TPM for PCRs without mutating the device state.
        var results = new Dictionary<int, byte[]>();

        var createParams = new NCryptInterop.TBS_CONTEXT_PARAMS2
        {
            Version = NCryptInterop.TBS_CONTEXT_VERSION_TWO,
            Flags = 4, // includeTpm20
        };

        NCryptInterop.TbsContextSafeHandle? context = null;
        try
        {
            var createResult = NCryptInterop.Tbsi_Context_Create(ref createParams, out context);
            if (createResult != 0 || context == null || context.IsInvalid)
            {
                throw new InvalidOperationException(
                    $"Tbsi_Context_Create falló (0x{createResult:X8}) — no se puede leer PCRs del TPM.");
            }

            foreach (var pcrIndex in pcrIndices)
            {
                // TPM2_PCR_Read command (TPM 2.0 spec, part 3, §12.7):
                //   tag: TPM_ST_NO_SESSIONS (0x8001)
                //   commandSize: 20 bytes
                //   commandCode: 0x0000017E (TPM_CC_PCR_Read)
                //   pcrSelectionIn: count=1, hashAlg=SHA256, sizeOfSelect=3, pcrSelect=bitmap for pcrIndex
                var command = BuildPcrReadCommand(pcrIndex);

                var response = new byte[4096];
                var responseLength = (uint)response.Length;

                var submitResult = NCryptInterop.Tbsip_Submit_Command(
                    context,
                    NCryptInterop.TBS_COMMAND_LOCALITY_ZERO,
                    NCryptInterop.TBS_COMMAND_PRIORITY_NORMAL,
                    command,
                    (uint)command.Length,
                    response,
                    ref responseLength);

                if (submitResult != 0)
                {
                    throw new InvalidOperationException(
                        $"Tbsip_Submit_Command(TPM2_PCR_Read, pcr={pcrIndex}) falló (0x{submitResult:X8}).");
                }

                results[pcrIndex] = ParsePcrReadResponse(response, (int)responseLength, pcrIndex);
            }
        }
        finally
        {
            context?.Dispose();
        }

        return results;
    }

    private static byte[] BuildPcrReadCommand(int pcrIndex)
    {
        var pcrBitmap = new byte[3]; // sizeOfSelect
        pcrBitmap[pcrIndex / 8] = (byte)(1 << (pcrIndex % 8));

        var command = new byte[20];
        var span = command.AsSpan();

        BinaryPrimitives.WriteUInt16BigEndian(span[..2], TPM_ST_NO_SESSIONS);
        BinaryPrimitives.WriteUInt32BigEndian(span[2..6], (uint)command.Length);
        BinaryPrimitives.WriteUInt32BigEndian(span[6..10], TPM_CC_PCR_Read);

        // pcrSelectionIn (one TPML_PCR_SELECTION entry)
        BinaryPrimitives.WriteUInt32BigEndian(span[10..14], 1);                  // count
        BinaryPrimitives.WriteUInt16BigEndian(span[14..16], TPM_ALG_SHA256);
        span[16] = 3;                                                             // sizeOfSelect
        pcrBitmap.CopyTo(span[17..20]);

        return command;
    }

    private static byte[] ParsePcrReadResponse(byte[] response, int length, int pcrIndex)
    {
        var span = response.AsSpan(0, length);

        if (length < 10)
        {
            throw new InvalidOperationException(
                $"Respuesta TPM2_PCR_Read truncada (pcr={pcrIndex}).");
        }

        // Header: tag(2) + size(4) + responseCode(4) = 10 bytes
        var responseCode = BinaryPrimitives.ReadUInt32BigEndian(span[6..10]);
        if (responseCode != 0)
        {
            throw new InvalidOperationException(
                $"TPM2_PCR_Read devolvió responseCode 0x{responseCode:X8} (pcr={pcrIndex}).");
        }

        // pcrUpdateCounter (4) + TPML_PCR_SELECTION (variable) + TPML_DIGEST (variable)
        int offset = 10;
        offset += 4; // pcrUpdateCounter

        var selectionCount = BinaryPrimitives.ReadUInt32BigEndian(span[offset..(offset + 4)]);
        offset += 4;

        for (int i = 0; i < selectionCount; i++)
        {
            // TPMS_PCR_SELECTION: hashAlg(2) + sizeofSelect(1) + pcrSelect(sizeofSelect)
            offset += 2;
            int sizeOfSelect = span[offset];
            offset += 1 + sizeOfSelect;
        }

        var digestCount = BinaryPrimitives.ReadUInt32BigEndian(span[offset..(offset + 4)]);
        offset += 4;

        if (digestCount < 1)
        {
            throw new InvalidOperationException(
                $"TPM2_PCR_Read no devolvió digests (pcr={pcrIndex}) — PCR no seleccionado o banco inválido.");
        }

        // TPML_DIGEST first entry: size(2) + buffer(size)
        var digestSize = BinaryPrimitives.ReadUInt16BigEndian(span[offset..(offset + 2)]);
        offset += 2;

        if (digestSize == 0 || offset + digestSize > length)
        {
            throw new InvalidOperationException(
                $"Digest de PCR {pcrIndex} fuera de rango (size={digestSize}).");
        }

        return span.Slice(offset, digestSize).ToArray();
    }

    private static void CheckStatus(int status, string operation)
    {
        if (status != NCryptInterop.ERROR_SUCCESS)
        {
            throw new InvalidOperationException(
                $"{operation} falló con SECURITY_STATUS 0x{status:X8}.");
        }
    }

    // --- NCrypt crypto helpers -------------------------------------------

    private static byte[] EncryptOaep(NCryptInterop.NCryptKeySafeHandle key, byte[] plaintext)
    {
        // OAEP padding with SHA256: we pass the Unicode string "SHA256" with
        // NCRYPT_PAD_OAEP_FLAG (0x4).
        IntPtr pwszHash = Marshal.StringToHGlobalUni(BcryptSha256Algorithm);
        IntPtr pInfo = IntPtr.Zero;
        try
        {
            var paddingInfo = new BcryptOaepPaddingInfo
            {
                pszAlgId = pwszHash,
                pbLabel = IntPtr.Zero,
                cbLabel = 0,
            };

            pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<BcryptOaepPaddingInfo>());
            Marshal.StructureToPtr(paddingInfo, pInfo, fDeleteOld: false);

            // First call: get ciphertext size (pbOutput = null).
            int status = NCryptInterop.NCryptEncrypt(
                key,
                plaintext,
                plaintext.Length,
                pInfo,
                null,
                0,
                out int cbNeeded,
                NCryptInterop.NCRYPT_PAD_OAEP_FLAG);
            CheckStatus(status, $"{nameof(NCryptInterop.NCryptEncrypt)}(size)"); // sizing call

            // Second call: retrieve ciphertext.
            var ciphertext = new byte[cbNeeded];
            int status2 = NCryptInterop.NCryptEncrypt(
                key,
                plaintext,
                plaintext.Length,
                pInfo,
                ciphertext,
                ciphertext.Length,
                out int cbResult,
                NCryptInterop.NCRYPT_PAD_OAEP_FLAG);
            CheckStatus(status2, nameof(NCryptInterop.NCryptEncrypt));

            return cbResult == ciphertext.Length ? ciphertext : ciphertext[..cbResult];
        }
        finally
        {
            if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
            Marshal.FreeHGlobal(pwszHash);
        }
    }

    private static byte[] DecryptOaep(NCryptInterop.NCryptKeySafeHandle key, byte[] ciphertext)
    {
        IntPtr pwszHash = Marshal.StringToHGlobalUni(BcryptSha256Algorithm);
        IntPtr pInfo = IntPtr.Zero;
        byte[] plainBuffer = Array.Empty<byte>();
        try
        {
            var paddingInfo = new BcryptOaepPaddingInfo
            {
                pszAlgId = pwszHash,
                pbLabel = IntPtr.Zero,
                cbLabel = 0,
            };

            pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<BcryptOaepPaddingInfo>());
            Marshal.StructureToPtr(paddingInfo, pInfo, fDeleteOld: false);

            int status = NCryptInterop.NCryptDecrypt(
                key,
                ciphertext,
                ciphertext.Length,
                pInfo,
                null,
                0,
                out int estimatedSize,
                NCryptInterop.NCRYPT_PAD_OAEP_FLAG);
            CheckStatus(status, $"{nameof(NCryptInterop.NCryptDecrypt)}(size)");

            plainBuffer = new byte[estimatedSize];
            int status2 = NCryptInterop.NCryptDecrypt(
                key,
                ciphertext,
                ciphertext.Length,
                pInfo,
                plainBuffer,
                plainBuffer.Length,
                out int decryptedLength,
                NCryptInterop.NCRYPT_PAD_OAEP_FLAG);
            CheckStatus(status2, nameof(NCryptInterop.NCryptDecrypt));

            return plainBuffer.AsSpan(0, decryptedLength).ToArray();
        }
        finally
        {
            if (plainBuffer.Length != 0)
            {
                // Zero the buffer before releasing (best-effort hygiene).
                CryptographicOperations.ZeroMemory(plainBuffer);
            }
            if (pInfo != IntPtr.Zero) Marshal.FreeHGlobal(pInfo);
            Marshal.FreeHGlobal(pwszHash);
        }
    }

    // --- Serialización del blob sellado ---------------------------------

    private static byte[] WriteSealedBlob(string kid, byte[] ciphertext, byte[] pcrBlob)
    {
        var kidBytes = Encoding.UTF8.GetBytes(kid);
        if (kidBytes.Length > ushort.MaxValue)
        {
            throw new InvalidOperationException("kid demasiado largo para el formato LSV1.");
        }
        if (pcrBlob.Length > ushort.MaxValue)
        {
            throw new InvalidOperationException("pcr_blob demasiado largo para el formato LSV1.");
        }

        var total = 4 + 1 + 2 + kidBytes.Length + IvLength + 4 + ciphertext.Length + 2 + pcrBlob.Length;
        var blob = new byte[total];
        var span = blob.AsSpan();

        var offset = 0;
        BlobMagic.CopyTo(span);
        offset += 4;

        span[offset++] = BlobVersion;
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(offset, 2), (ushort)kidBytes.Length);
        offset += 2;

        kidBytes.CopyTo(span.Slice(offset, kidBytes.Length));
        offset += kidBytes.Length;

        span.Slice(offset, IvLength).Clear(); // iv = 12 zero bytes, see field comment
        offset += IvLength;

        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset, 4), (uint)ciphertext.Length);
        offset += 4;

        ciphertext.CopyTo(span.Slice(offset, ciphertext.Length));
        offset += ciphertext.Length;

        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(offset, 2), (ushort)pcrBlob.Length);
        offset += 2;

        pcrBlob.CopyTo(span.Slice(offset, pcrBlob.Length));

        return blob;
    }

    private readonly record struct ParsedSealedBlob(string Kid, byte[] Ciphertext, byte[] PcrBlob);

    private static ParsedSealedBlob ReadSealedBlob(byte[] blob)
    {
        if (blob.Length < 4 + 1 + 2 + IvLength + 4 + 2)
        {
            throw new ArgumentException("Sealed blob truncado — no alcanza para el header LSV1.", nameof(blob));
        }

        var span = blob.AsSpan();
        int offset = 0;
        if (!span.Slice(0, 4).SequenceEqual(BlobMagic))
        {
            throw new ArgumentException("Sealed blob inválido — magic distinto de 'LSV1'.", nameof(blob));
        }
        offset += 4;

        var version = span[offset++];
        if (version != BlobVersion)
        {
            throw new ArgumentException(
                $"Sealed blob versión {version} no soportada (esperado {BlobVersion}).",
                nameof(blob));
        }

        var kidLength = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset, 2));
        offset += 2;

        if (offset + kidLength > blob.Length)
        {
            throw new ArgumentException("Sealed blob corrupto — kid fuera de rango.", nameof(blob));
        }

        var kid = Encoding.UTF8.GetString(span.Slice(offset, kidLength));
        offset += kidLength;

        offset += IvLength;

        if (offset + 4 > blob.Length)
        {
            throw new ArgumentException("Sealed blob corrupto — falta ct_len.", nameof(blob));
        }

        var ctLength = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
        offset += 4;

        if (offset + ctLength > blob.Length)
        {
            throw new ArgumentException("Sealed blob corrupto — ciphertext fuera de rango.", nameof(blob));
        }

        var ciphertext = span.Slice(offset, (int)ctLength).ToArray();
        offset += (int)ctLength;

        if (offset + 2 > blob.Length)
        {
            throw new ArgumentException("Sealed blob corrupto — falta pcr_len.", nameof(blob));
        }

        var pcrLength = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset, 2));
        offset += 2;

        if (offset + pcrLength > blob.Length)
        {
            throw new ArgumentException("Sealed blob corrupto — pcr_blob fuera de rango.", nameof(blob));
        }

        var pcrBlob = span.Slice(offset, pcrLength).ToArray();

        return new ParsedSealedBlob(kid, ciphertext, pcrBlob);
    }

    // --- Serialización simple del pcr_blob ------------------------------
    // Formato: para cada PCR = 1 byte index + 1 byte length + N bytes digest.

    private static byte[] SerializePcrPolicy(IReadOnlyDictionary<int, byte[]> pcrPolicy)
    {
        using var stream = new MemoryStream();
        foreach (var kv in pcrPolicy.OrderBy(k => k.Key))
        {
            var value = kv.Value;
            if (value.Length > byte.MaxValue)
            {
                throw new InvalidOperationException(
                    $"Valor de PCR {kv.Key} demasiado largo para el blob.");
            }

            stream.WriteByte((byte)kv.Key);
            stream.WriteByte((byte)value.Length);
            stream.Write(value, 0, value.Length);
        }

        return stream.ToArray();
    }

    private static Dictionary<int, byte[]> DeserializePcrPolicy(byte[] pcrBlob)
    {
        var result = new Dictionary<int, byte[]>();
        var offset = 0;

        while (offset + 2 <= pcrBlob.Length)
        {
            var index = pcrBlob[offset++];
            var length = pcrBlob[offset++];

            if (offset + length > pcrBlob.Length)
            {
                break;
            }

            result[index] = pcrBlob.AsSpan(offset, length).ToArray();
            offset += length;
        }

        return result;
    }

    private struct BcryptOaepPaddingInfo
    {
        public IntPtr pszAlgId;
        public IntPtr pbLabel;
        public int cbLabel;
    }
}
