using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garbebex.Infrastructure.Vault.Tpm;

/// <summary>
/// P/Invoke declarations for the NCrypt and TBS (TPM Base Services) APIs.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class NCryptInterop
{
    // ------------------------------------------------------------------
    // Provider names / constants (ncrypt header values)
    // ------------------------------------------------------------------

    /// <summary>Microsoft Platform Crypto Provider — the TPMKSP.</summary>
    public const string MicrosoftPlatformCryptoProvider = "Microsoft Platform Crypto Provider";

    /// <summary>Use machine key store (required for TPM keys — user-profile not compatible).</summary>
    public const int NCRYPT_MACHINE_KEY_FLAG = 0x00000020; // 32

    /// <summary>Overwrite an existing key with the same name.</summary>
    public const int NCRYPT_OVERWRITE_KEY_FLAG = 0x00000080; // 128

    /// <summary>OAEP padding flag for encrypt/decrypt operations.</summary>
    public const int NCRYPT_PAD_OAEP_FLAG = 0x00000004;          // 4

    /// <summary>Desired RSA key length in bits.</summary>
    public const string NCRYPT_LENGTH_PROPERTY = "Length";
    /// <summary>
    /// The algorithm id is passed as pszAlgId to NCryptCreatePersistedKey.
    /// </summary>
    public const string BCRYPT_RSA_ALGORITHM    = "RSA";
    /// <summary>
    /// The length is written through NCryptSetProperty under the Length property. It has to be set
    /// before NCryptFinalizeKey, because a finalized key cannot change its length.
    /// </summary>
    public const int    RsaKeyLengthBits        = 2048; // 2048-bit minimum.

    /// <summary>Success code.</summary>
    public const int ERROR_SUCCESS = 0;

    /// <summary>Key with the given name does not exist.</summary>
    public const int NTE_BAD_KEYSET            = unchecked((int)0x80090016);

    /// <summary>Invalid handle (key finalized / freed).</summary>
    public const int NTE_INVALID_HANDLE       = unchecked((int)0x80090005);

    /// <summary>Provider returned an error.</summary>
    public const int NTE_PROVIDER_DLL_FAIL    = unchecked((int)0x8009001D);

    /// <summary>TBS: TPM device not found / TPM TSP component unavailable.</summary>
    public const int TPM_E_PCP_PROVIDER_UNAVAILABLE = unchecked((int)0x80290400);

    // ------------------------------------------------------------------
    // Wrappers (SafeHandle-backed)
    // ------------------------------------------------------------------

    public sealed class NCryptProviderSafeHandle : SafeHandle
    {
        /// <summary>
        /// IntPtr.Zero is the invalid value, so a handle left unset by a failed open is never
        /// freed.
        /// </summary>
        public NCryptProviderSafeHandle() : base(IntPtr.Zero, ownsHandle: true) { }
        public override bool IsInvalid => handle == IntPtr.Zero;
        /// <summary>
        /// ReleaseHandle reports success only when NCryptFreeObject returns 0.
        /// </summary>
        protected override bool ReleaseHandle() => NCryptInterop.NCryptFreeObject(handle) == 0;
    }

    public sealed class NCryptKeySafeHandle : SafeHandle
    {
        /// <summary>
        /// Key handles are freed with the same NCryptFreeObject as provider handles.
        /// </summary>
        public NCryptKeySafeHandle() : base(IntPtr.Zero, ownsHandle: true) { }
        public override bool IsInvalid => handle == IntPtr.Zero;
        /// <summary>
        /// Freeing through the SafeHandle means keys are released even if the caller throws before
        /// disposing.
        /// </summary>
        protected override bool ReleaseHandle() => NCryptInterop.NCryptFreeObject(handle) == 0;
    }

    // Context handle for TBS queries (closed via Tbsip_Context_Close).
    public sealed class TbsContextSafeHandle : SafeHandle
    {
        /// <summary>
        /// TBS contexts need their own close call, because NCryptFreeObject does not apply to them.
        /// </summary>
        public TbsContextSafeHandle() : base(IntPtr.Zero, ownsHandle: true) { }
        public override bool IsInvalid => handle == IntPtr.Zero;
        /// <summary>
        /// Tbsip_Context_Close takes the raw handle, because the SafeHandle is already being
        /// released when this runs.
        /// </summary>
        protected override bool ReleaseHandle() => NCryptInterop.Tbsip_Context_Close(handle) == 0;
    }

    // ------------------------------------------------------------------
    // P/Invoke declarations
    // ------------------------------------------------------------------

    /// <summary>ncrypt.dll — open the storage provider (e.g. TPM KSP).</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
    public static extern int NCryptOpenStorageProvider(
        out NCryptProviderSafeHandle phProvider,
        [MarshalAs(UnmanagedType.LPWStr)] string pszProviderName,
        int dwFlags);

    /// <summary>ncrypt.dll — create a persisted (TPM-bound) RSA key.</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptCreatePersistedKey", CharSet = CharSet.Unicode)]
    public static extern int NCryptCreatePersistedKey(
        NCryptProviderSafeHandle hProvider,
        out NCryptKeySafeHandle phKey,
        [MarshalAs(UnmanagedType.LPWStr)] string pszAlgId,
        [MarshalAs(UnmanagedType.LPWStr)] string pszKeyName,
        int dwLegacyKeySpec,
        int dwFlags);

    /// <summary>ncrypt.dll — open an existing persisted key by name.</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenKey", CharSet = CharSet.Unicode)]
    public static extern int NCryptOpenKey(
        NCryptProviderSafeHandle hProvider,
        out NCryptKeySafeHandle phKey,
        [MarshalAs(UnmanagedType.LPWStr)] string pszKeyName,
        int dwLegacyKeySpec,
        int dwFlags);

    /// <summary>ncrypt.dll — set a key property (e.g. Length, Export Policy).</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
    public static extern int NCryptSetProperty(
        SafeHandle hObject,
        [MarshalAs(UnmanagedType.LPWStr)] string pszProperty,
        byte[] pbInput,
        int cbInput,
        int dwFlags);

    /// <summary>ncrypt.dll — get a key property.</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptGetProperty", CharSet = CharSet.Unicode)]
    public static extern int NCryptGetProperty(
        SafeHandle hObject,
        [MarshalAs(UnmanagedType.LPWStr)] string pszProperty,
        byte[]? pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);

    /// <summary>ncrypt.dll — finalize a key (required before encryption).</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptFinalizeKey", CharSet = CharSet.Unicode)]
    public static extern int NCryptFinalizeKey(NCryptKeySafeHandle hKey, int dwFlags);

    /// <summary>ncrypt.dll — RSA public-key encrypt.</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern int NCryptEncrypt(
        NCryptKeySafeHandle hKey,
        byte[] pbInput,
        int cbInput,
        IntPtr pPaddingInfo,
        byte[]? pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);

    /// <summary>ncrypt.dll — RSA private-key decrypt (TPM operation).</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptDecrypt")]
    public static extern int NCryptDecrypt(
        NCryptKeySafeHandle hKey,
        byte[] pbInput,
        int cbInput,
        IntPtr pPaddingInfo,
        byte[]? pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);

    /// <summary>ncrypt.dll — delete a persisted key (TPM slot recovery).</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptDeleteKey")]
    public static extern int NCryptDeleteKey(NCryptKeySafeHandle hKey, int dwFlags);

    /// <summary>ncrypt.dll — universal free for all NCrypt handle types.</summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern int NCryptFreeObject(IntPtr hObject);

    // ------------------------------------------------------------------
    // TBS API
    // ------------------------------------------------------------------

    /// <summary>tbs.dll — get device info (TPM version, interface type).</summary>
    [DllImport("tbs.dll", EntryPoint = "Tbsi_GetDeviceInfo")]
    public static extern uint Tbsi_GetDeviceInfo(
        uint size,
        ref TBS_DEVICE_INFO info);

    /// <summary>tbs.dll — create a TBS context handle.</summary>
    [DllImport("tbs.dll", EntryPoint = "Tbsi_Context_Create")]
    public static extern uint Tbsi_Context_Create(
        ref TBS_CONTEXT_PARAMS2 pContextParams,
        out TbsContextSafeHandle phContext);

    /// <summary>tbs.dll — close a TBS context (takes the raw handle).</summary>
    [DllImport("tbs.dll", EntryPoint = "Tbsip_Context_Close")]
    public static extern uint Tbsip_Context_Close(nint hContext);

    /// <summary>tbs.dll — submit a TPM command.</summary>
    [DllImport("tbs.dll", EntryPoint = "Tbsip_Submit_Command")]
    public static extern uint Tbsip_Submit_Command(
        TbsContextSafeHandle hContext,
        uint locality,
        uint priority,
        byte[] pabCommand,
        uint cbCommand,
        byte[] pabResult,
        ref uint pcbResult);

    // ------------------------------------------------------------------
    // C structs (blittable — must match native memory layout exactly)
    // ------------------------------------------------------------------

    /// <summary>TBS_CONTEXT_PARAMS2.</summary>
    public struct TBS_CONTEXT_PARAMS2
    {
        /// <summary>
        /// Set this to TBS_CONTEXT_VERSION_TWO, because the struct layout must match the version
        /// declared.
        /// </summary>
        public uint Version; // TBS_CONTEXT_VERSION_TWO = 2
        /// <summary>
        /// This flag asks TBS for a context that includes TPM 2.0 devices.
        /// </summary>
        public uint Flags;   // TBS_CONTEXT_PARAMS2_INCLUDE_TPM_20 = 4
    }

    /// <summary>TBS_DEVICE_INFO.</summary>
    public struct TBS_DEVICE_INFO
    {
        /// <summary>
        /// The version field is the first member, ahead of the reported fields, matching the native
        /// layout. The field order must not change.
        /// </summary>
        public uint StructVersion;
        /// <summary>TPM version reported by TBS.</summary>
        public uint TpmVersion;
        /// <summary>Interface type ID.</summary>
        public uint TpmInterfaceType;
        /// <summary>TPM implementation revision.</summary>
        public uint TpmImpRevision;
    }

    // ------------------------------------------------------------------
    // TBS constants (tbs.h)
    // ------------------------------------------------------------------

    public const uint TBS_SUCCESS = 0;
    /// <summary>
    /// These duplicate the values noted on TBS_CONTEXT_PARAMS2, so keep both in sync.
    /// </summary>
    public const uint TBS_CONTEXT_VERSION_TWO = 2;
    public const uint TBS_CONTEXT_PARAMS2_INCLUDE_TPM_20 = 0x00000004;
    /// <summary>
    /// Locality zero and normal priority are the values passed to Tbsip_Submit_Command.
    /// </summary>
    public const uint TBS_COMMAND_LOCALITY_ZERO     = 0;
    public const uint TBS_COMMAND_PRIORITY_NORMAL   = 200;
}
