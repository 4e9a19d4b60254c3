/*
 * Keeps one 32-byte AES-256 key-encryption key (KEK) in pinned memory and uses it with AES-GCM to
 * encrypt and decrypt per-company secrets, using the company id as associated data.
 * InitializeAsync derives the KEK from the machine id, the owner secret and a random salt. It
 * stores a copy wrapped under a passphrase-derived key and tries to seal the KEK to TPM PCRs 0 and
 * 7. UnlockWithPassphraseAsync, SetKekFromTpmUnsealAsync and ResealAsync put a KEK back in memory
 * through PinKek, and LockAsync and Dispose wipe it through UnpinAndZeroKek. State-changing
 * methods wait on _stateLock and open a fresh DI scope per call for repositories, the DbContext
 * and the audit log. Every store and use checks the unlocked state first and appends audit events
 * through ISolAuditLog.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbebex.Auth;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Auth.Crypto;
using Garbebex.Auth.Vault;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Auth.Vault.Tpm;
using Garbebex.Domain;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Vault;

/// <summary>
/// Implementación del componente Sol del vault definido en ADR-004 §5
/// y diseñado en ADR-005 §02. Aritmética AES-GCM real (12-byte IV,
/// 16-byte auth tag) usando <see cref="AesGcm"/> de .NET.
/// </summary>
public sealed class SolVaultService : ISolVault, IDisposable
{
    /// <summary>
    /// Minimum length in characters, counted by ValidatePassphrase after NFKC normalization; only
    /// InitializeAsync applies this check.
    /// </summary>
    private const int MinPassphraseLength = 12;
    /// <summary>
    /// Size of both the KEK salt and the recovery salt; InitializeAsync draws each one fresh from
    /// RandomNumberGenerator.
    /// </summary>
    private const int SaltLength = 32; // HKDF + Argon2id salt
    /// <summary>
    /// Nonce size for every AES-GCM call; each encryption gets a new random IV, which is stored
    /// next to its ciphertext so decryption can reuse it.
    /// </summary>
    private const int IvLength = 12;
    /// <summary>
    /// Passed to every AesGcm constructor, so every stored tag must be exactly 16 bytes or Decrypt
    /// throws.
    /// </summary>
    private const int TagLength = 16;
    /// <summary>
    /// Length of the KEK and of the recovery key requested from IKeyDerivation;
    /// SetKekFromTpmUnsealAsync rejects a KEK of any other length.
    /// </summary>
    private const int KekLength = 32; // AES-256

    /// <summary>
    /// Each call resolves scoped services from its own new async scope, so this service keeps no
    /// repository or DbContext between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IMachineIdProvider _machineId;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IKeyDerivation _keyDerivation;
    private readonly ITpmSealProvider _tpmSealProvider;
    private readonly TimeProvider _time;
    private readonly ILogger<SolVaultService> _logger;
    /// <summary>
    /// Binary semaphore that serializes initialize, unlock, lock, reseal, TPM unlock and both store
    /// methods, so the KEK fields below change under one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    /// <summary>
    /// PinKek and UnpinAndZeroKek keep this field, _kekHandle and _isUnlocked in step: either
    /// non-null, pinned and unlocked, or null and locked.
    /// </summary>
    private byte[]? _kek;
    /// <summary>
    /// Holds _kek pinned while it is the live key; UnpinAndZeroKek zeroes the array before freeing
    /// this handle.
    /// </summary>
    private GCHandle _kekHandle;
    private bool _isUnlocked;

    /// <summary>
    /// Hook de testing: invocado tras pinear el plaintext en el hot path de
    /// <see cref="UseAsync{T}"/> con el buffer cubierto por <see cref="GCHandle"/>
    /// pinned. Permite a los tests verificar que el plaintext está en memoria
    /// gestionada antes del zero-on-dispose. Si no se asigna, el guard
    /// <c>?.Invoke(...)</c> es no-op.
    /// </summary>
    internal Action<byte[]>? PlaintextBufferProbeForTests;

    /// <summary>
    /// Only stores the dependencies; the vault starts locked, with no KEK, until an initialize or
    /// unlock call pins one.
    /// </summary>
    public SolVaultService(
        IServiceScopeFactory scopeFactory,
        IMachineIdProvider machineId,
        IPasswordHasher passwordHasher,
        IKeyDerivation keyDerivation,
        ITpmSealProvider tpmSealProvider,
        TimeProvider time,
        ILogger<SolVaultService> logger)
    {
        _scopeFactory = scopeFactory;
        _machineId = machineId;
        _passwordHasher = passwordHasher;
        _keyDerivation = keyDerivation;
        _tpmSealProvider = tpmSealProvider;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Mirrors the last PinKek or UnpinAndZeroKek call and is read without waiting on _stateLock.
    /// </summary>
    public bool IsUnlocked => _isUnlocked;

    public async Task InitializeAsync(string ownerSecret, string recoveryPassphrase, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ownerSecret);
        ArgumentNullException.ThrowIfNull(recoveryPassphrase);
        // Both secrets are checked before the lock is taken; for example, an 11-character input
        // containing the ligature "ﬁ" normalizes to 12 characters and passes.
        ValidatePassphrase(ownerSecret, nameof(ownerSecret));
        ValidatePassphrase(recoveryPassphrase, nameof(recoveryPassphrase));

        // The try starts after the wait succeeds, so the finally releases only a slot this call
        // actually holds; a cancelled wait throws without releasing.
        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var vaultConfigRepo = scope.ServiceProvider.GetRequiredService<IVaultConfigRepository>();
            var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            var existing = await vaultConfigRepo.GetAsync(cancellationToken).ConfigureAwait(false);
            // A stored row without a KekSalt counts as uninitialized, so only a config that
            // already has a salt blocks a second initialization.
            if (existing is not null && existing.KekSalt is not null)
            {
                throw new VaultAlreadyInitializedException();
            }

            // 1. machine_id
            var machineId = await _machineId.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);

            // 2. Salt único por instancia (32 bytes random)
            var kekSalt = RandomNumberGenerator.GetBytes(SaltLength);

            // 3. HKDF: (machine_id, owner_secret, salt) -> KEK
            var kek = HkdfHelper.DeriveKek(machineId, ownerSecret, kekSalt);

            // 4. Recovery path: salt + clave derivada + KEK cifrada con la clave derivada
            var recoverySalt = RandomNumberGenerator.GetBytes(SaltLength);
            // The recovery key depends only on the passphrase and the stored salt, not on the
            // machine id, so this path can unwrap the KEK on its own.
            var recoveryKey = _keyDerivation.DeriveKey(recoveryPassphrase, recoverySalt, KekLength);

            var recoveryKekIv = RandomNumberGenerator.GetBytes(IvLength);
            // AES-GCM output has the same length as its input, so the wrapped 32-byte KEK is a
            // 32-byte blob plus a separate 16-byte tag.
            var recoveryKekBlob = new byte[KekLength];
            var recoveryKekTag = new byte[TagLength];

            try
            {
                // The KEK is wrapped with no associated data, so UnlockWithPassphraseAsync and
                // ResealAsync must decrypt it with none.
                using var aes = new AesGcm(recoveryKey, TagLength);
                aes.Encrypt(recoveryKekIv, plaintext: kek, recoveryKekBlob, recoveryKekTag);
            }
            finally
            {
                // The recovery key is wiped whether or not encryption succeeded; the KEK itself
                // stays live for sealing and pinning.
                CryptographicOperations.ZeroMemory(recoveryKey);
            }

            // A separate password hash lets UnlockWithPassphraseAsync reject a wrong passphrase
            // before it runs key derivation and decryption.
            var recoveryPassphraseHash = _passwordHasher.Hash(recoveryPassphrase);
            var now = _time.GetUtcNow();

            // Holds everything the passphrase path needs later: KEK salt, recovery salt, wrapped
            // KEK with its IV and tag, and the passphrase hash; TrySealKekAsync adds the TPM
            // fields before the upsert.
            var config = new VaultConfig
            {
                KekSalt = kekSalt,
                HkdfInfo = "garbebex-sol-vault-v1",
                SealedAt = now,
                RecoveryPassphraseHash = recoveryPassphraseHash,
                RecoverySalt = recoverySalt,
                RecoveryKekBlob = recoveryKekBlob,
                RecoveryKekIv = recoveryKekIv,
                RecoveryKekTag = recoveryKekTag,
                KekVersion = 1,
                CreatedAt = now,
            };

            // 5. TPM seal (opcional — si falla, vault sigue operativo con
            // recovery passphrase; emitimos auditoría pero no abortamos init).
            var sealEvent = await TrySealKekAsync(config, kek, cancellationToken).ConfigureAwait(false);

            // Runs after TrySealKekAsync, so on a successful seal the blob and PCR baseline are
            // saved in this same upsert.
            await vaultConfigRepo.UpsertAsync(config, cancellationToken).ConfigureAwait(false);

            // Pinear la KEK en memoria antes de emitir auditoría (si la auditoría falla,
            // el vault igual queda operativo — la KEK en memoria es la verdad activa).
            PinKek(kek);

            // Audit happens only after the config is saved and the KEK is pinned: the two init
            // events first, then the seal outcome chosen by TrySealKekAsync.
            await EmitSolEventsAsync(auditLog, InitEventTypes, empresaId: null, userId: null, cancellationToken).ConfigureAwait(false);
            await EmitSingleEventAsync(auditLog, sealEvent.EventType, sealEvent.PayloadObject, empresaId: null, userId: null, cancellationToken).ConfigureAwait(false);

            // tpm_sealed is true only when TrySealKekAsync reached the point of setting a seal
            // blob on the config.
            _logger.LogInformation(
                "Vault inicializado. kek_version=1 tpm_sealed={Sealed}",
                config.TpmSealBlob is not null);
        }
        finally
        {
            // Released on every exit path, including the VaultAlreadyInitializedException thrown
            // above.
            _stateLock.Release();
        }
    }

    /// <summary>
    /// Passphrase unlock: check the stored hash, re-derive the recovery key from the stored salt,
    /// unwrap the KEK, pin it, then audit.
    /// </summary>
    public async Task UnlockWithPassphraseAsync(string recoveryPassphrase, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(recoveryPassphrase);

        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var vaultConfigRepo = scope.ServiceProvider.GetRequiredService<IVaultConfigRepository>();
            var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            var config = await vaultConfigRepo.GetAsync(cancellationToken).ConfigureAwait(false);
            // Requires the salt and the hash; the recovery salt, IV, blob and tag read below are
            // taken as present through the null-forgiving operators.
            if (config is null || config.KekSalt is null || config.RecoveryPassphraseHash is null)
            {
                throw new VaultNotInitializedException();
            }

            // A wrong passphrase is audited before the exception is thrown, and no key derivation
            // runs for it.
            if (!_passwordHasher.Verify(recoveryPassphrase, config.RecoveryPassphraseHash))
            {
                await EmitSingleEventAsync(
                    auditLog,
                    "VAULT_TPM_UNSEAL_FAILED",
                    new { reason = "wrong_passphrase" },
                    empresaId: null,
                    userId: null,
                    cancellationToken).ConfigureAwait(false);
                throw new IncorrectRecoveryPassphraseException();
            }

            // Same derivation, salt and length as InitializeAsync, so the correct passphrase
            // reproduces the wrapping key.
            var recoveryKey = _keyDerivation.DeriveKey(recoveryPassphrase, config.RecoverySalt!, KekLength);
            // On success this fresh array becomes the pinned KEK, which is why only the catch
            // block zeroes it.
            var kek = new byte[KekLength];

            try
            {
                using var aes = new AesGcm(recoveryKey, TagLength);
                aes.Decrypt(config.RecoveryKekIv!, config.RecoveryKekBlob!, config.RecoveryKekTag!, kek);
            }
            catch (AuthenticationTagMismatchException ex)
            {
                // Clears whatever Decrypt wrote into the output before the corruption exception
                // leaves the method.
                CryptographicOperations.ZeroMemory(kek);
                throw new VaultBlobCorruptedException(
                    "recovery_kek_blob auth tag mismatch — blob corrupto o passphrase incorrecta (no debería pasar tras Verify).",
                    ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(recoveryKey);
            }

            // Any KEK already pinned, for example from a TPM unseal, is wiped and replaced by this
            // one.
            PinKek(kek);

            // PinKek has already run, so if this audit append throws, the vault stays unlocked.
            await EmitSingleEventAsync(
                auditLog,
                "VAULT_UNLOCKED",
                new { method = "passphrase" },
                empresaId: null,
                userId: null,
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Vault desbloqueado via recovery passphrase.");
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public async Task LockAsync(CancellationToken cancellationToken)
    {
        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A second lock call returns without opening a scope or writing an audit event.
            if (!_isUnlocked)
            {
                return; // idempotente
            }

            await using var scope = _scopeFactory.CreateAsyncScope();
            var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            // Audit runs before the wipe; if AppendAsync throws, the KEK stays pinned and
            // IsUnlocked stays true.
            await EmitSolEventsAsync(auditLog, LockEventTypes, empresaId: null, userId: null, cancellationToken).ConfigureAwait(false);

            UnpinAndZeroKek();
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public async Task StoreCredentialAsync(
        Guid empresaId,
        string ruc,
        string usuarioSol,
        string claveSol,
        Guid actorUserId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ruc);
        ArgumentNullException.ThrowIfNull(usuarioSol);
        ArgumentNullException.ThrowIfNull(claveSol);

        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked while holding _stateLock, so LockAsync cannot wipe the KEK between this
            // check and the encryption below.
            if (!_isUnlocked || _kek is null)
            {
                throw new VaultLockedException();
            }

            await using var scope = _scopeFactory.CreateAsyncScope();
            var solRepo = scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>();
            var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
            var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            // Setear GUC de sesión ANTES de tocar tablas con RLS (ADR-005 §3.5).
            await db.WithUserScopeAsync(actorUserId, cancellationToken).ConfigureAwait(false);

            // El IV debe ser único por (key, operación) — crítico para AES-GCM.
            // RandomNumberGenerator.GetBytes usa CSPRNG del SO.
            var iv = RandomNumberGenerator.GetBytes(IvLength);
            // For a 10-character ASCII clave this gives 10 bytes, so the stored ClaveCifrada is
            // also 10 bytes, with the 16-byte tag kept separately.
            var plaintextBytes = Encoding.UTF8.GetBytes(claveSol);
            var cipherText = new byte[plaintextBytes.Length];
            var tag = new byte[TagLength];

            try
            {
                // A new AesGcm instance is built over the pinned KEK for each call and disposed
                // right after the encryption.
                using var aes = new AesGcm(_kek, TagLength);
                // AAD = empresa_id (binding al expediente — un blob de Empresa A
                // sustituido por Empresa B falla la verificación del tag).
                aes.Encrypt(iv, plaintextBytes, cipherText, tag, associatedData: empresaId.ToByteArray());
            }
            finally
            {
                // Aquí limpiamos el buffer del plaintext.
                CryptographicOperations.ZeroMemory(plaintextBytes);
            }

            var now = _time.GetUtcNow();
            // Ciphertext, IV and tag go in separate columns; KekVersion is fixed at 1, the only
            // version any path in this service writes.
            var entity = new SolCredential
            {
                EmpresaId = empresaId,
                Ruc = ruc,
                UsuarioSol = usuarioSol,
                ClaveCifrada = cipherText,
                Iv = iv,
                AuthTag = tag,
                KekVersion = 1,
                CreatedAt = now,
            };

            // Saved before the audit event, so a failed append leaves the credential stored
            // without its SOL_STORED entry.
            await solRepo.UpsertAsync(entity, cancellationToken).ConfigureAwait(false);

            // SOL_STORED carries the company id and the acting user; the clave, ruc and usuario
            // are not in the payload.
            await EmitSolEventsAsync(auditLog, StoreEventTypes, empresaId, actorUserId, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "SOL credential almacenada. empresa_id={EmpresaId} ruc={Ruc} kek_version=1",
                empresaId, ruc);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public async Task StoreApiCredentialsAsync(
        Guid empresaId,
        Guid clientId,
        string clientSecret,
        bool isNewApp,
        Guid actorUserId,
        CancellationToken cancellationToken)
    {
        // Only the secret is null-checked; clientId is a value type, and empresaId is used as the
        // AAD.
        ArgumentNullException.ThrowIfNull(clientSecret);

        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Same locked-state check as StoreCredentialAsync, made while holding _stateLock.
            if (!_isUnlocked || _kek is null)
            {
                throw new VaultLockedException();
            }

            await using var scope = _scopeFactory.CreateAsyncScope();
            var solRepo = scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>();
            var db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
            var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            await db.WithUserScopeAsync(actorUserId, cancellationToken).ConfigureAwait(false);

            // El ciphertext, el IV y el tag van en las columnas client_secret_*
            // (ADR-005 §3.2.2). El AAD (empresa_id) es el mismo que el del SOL.
            var iv = RandomNumberGenerator.GetBytes(IvLength);
            var plaintextBytes = Encoding.UTF8.GetBytes(clientSecret);
            // The ciphertext has the secret's UTF-8 byte length; for example, a 40-byte secret
            // yields 40 bytes of ciphertext plus a 16-byte tag.
            var cipherText = new byte[plaintextBytes.Length];
            var tag = new byte[TagLength];

            try
            {
                using var aes = new AesGcm(_kek, TagLength);
                aes.Encrypt(iv, plaintextBytes, cipherText, tag, associatedData: empresaId.ToByteArray());
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintextBytes);
            }

            var now = _time.GetUtcNow();
            // Writes only the client id and secret columns for this company through
            // UpdateApiCredentialsAsync, unlike the full-entity upsert in StoreCredentialAsync.
            await solRepo.UpdateApiCredentialsAsync(
                empresaId, clientId, cipherText, iv, tag, now, cancellationToken)
                .ConfigureAwait(false);

            // isNewApp distingue si el client_id se creó ahora o se reutiliza.
            var eventType = isNewApp ? "CLIENTE_API_CREATED" : "CLIENTE_API_REUSED";
            // The payload records the client id, the new-or-reused flag and kek_version 1, but
            // never the secret.
            await EmitSingleEventAsync(
                auditLog,
                eventType,
                new { empresa_id = empresaId, client_id = clientId, is_new_app = isNewApp, kek_version = 1 },
                empresaId, actorUserId, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Cliente API almacenado. empresa_id={EmpresaId} client_id={ClientId} is_new_app={IsNewApp}",
                empresaId, clientId, isNewApp);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public async Task<ApiCredentials> GetApiCredentialsAsync(Guid empresaId, CancellationToken cancellationToken)
    {
        // Checks the unlocked state without waiting on _stateLock and opens its own scope; no
        // audit event is written on this read path.
        if (!_isUnlocked || _kek is null)
        {
            throw new VaultLockedException();
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var solRepo = scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>();

        // Cruza client_id (columna plana) + secreto cifrado de las columnas
        // client_secret_* del mismo registro (ADR-005 §3.2.2).
        var credential = await solRepo.GetActiveByEmpresaIdForVaultUseAsync(empresaId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new SolCredentialNotFoundException(empresaId);

        // A record missing any one of the four API columns gives the same not-found exception as a
        // missing record.
        if (credential.ClientId is null
            || credential.ClientSecretCifrado is null
            || credential.ClientSecretIv is null
            || credential.ClientSecretAuthTag is null)
        {
            throw new SolCredentialNotFoundException(empresaId);
        }

        // Declared outside the try so the finally can zero the buffer even when Decrypt throws
        // after it was allocated.
        byte[]? plaintextBytes = null;
        try
        {
            // Sized to the ciphertext, because AES-GCM plaintext and ciphertext lengths are equal.
            plaintextBytes = new byte[credential.ClientSecretCifrado.Length];
            using (var aes = new AesGcm(_kek, TagLength))
            {
                // AAD = empresa_id (mismo contrato que StoreApiCredentialsAsync
                // — el secreto está ligado al expediente y no se reusa entre
                // empresas). Decrypt lanza AuthenticationTagMismatchException
                // si el blob fue manipulado o el vault KEK cambió.
                aes.Decrypt(
                    credential.ClientSecretIv,
                    credential.ClientSecretCifrado,
                    credential.ClientSecretAuthTag,
                    plaintextBytes,
                    associatedData: empresaId.ToByteArray());
            }

            // El string resultante vive en memoria managed hasta que el GC lo
            // recoja.
            var clientSecret = Encoding.UTF8.GetString(plaintextBytes);
            // ClientId.Value cannot throw here, because the null case was rejected above.
            return new ApiCredentials(credential.ClientId.Value, clientSecret);
        }
        finally
        {
            if (plaintextBytes is not null)
            {
                CryptographicOperations.ZeroMemory(plaintextBytes);
            }
        }
    }

    /// <summary>
    /// Desbloquea el vault con una KEK que el llamador ya desselló del TPM.
    /// </summary>
    internal async Task SetKekFromTpmUnsealAsync(byte[] kek, CancellationToken cancellationToken)
    {
        // The caller's array becomes the vault's KEK as-is once PinKek pins it, so a later lock,
        // unlock, reseal or Dispose will zero the caller's buffer.
        ArgumentNullException.ThrowIfNull(kek);
        // A wrong length, for example a 16-byte array, is rejected before the lock is taken or
        // anything is pinned.
        if (kek.Length != KekLength)
        {
            throw new ArgumentException(
                $"La KEK debe tener {KekLength} bytes.", nameof(kek));
        }

        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // El auto-unseal NO emite evento de auditoría aquí.
            PinKek(kek);
        }
        finally
        {
            _stateLock.Release();
        }

        // Logged after the lock is released; at this point the vault is unlocked with the caller's
        // key.
        _logger.LogInformation("Vault desbloqueado via TPM auto-unseal.");
    }

    /// <summary>
    /// Re-seals the KEK to the current PCR values once the owner-derived KEK and the
    /// passphrase-unwrapped KEK prove equal, and leaves that KEK pinned.
    /// </summary>
    public async Task ResealAsync(
        string ownerSecret,
        string recoveryPassphrase,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ownerSecret);
        ArgumentNullException.ThrowIfNull(recoveryPassphrase);

        await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var vaultConfigRepo = scope.ServiceProvider.GetRequiredService<IVaultConfigRepository>();
            var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

            var config = await vaultConfigRepo.GetAsync(cancellationToken).ConfigureAwait(false);
            // Requires a salt and a wrapped blob; the recovery salt, IV and tag are then taken as
            // present.
            if (config is null || config.KekSalt is null || config.RecoveryKekBlob is null)
            {
                throw new VaultNotInitializedException();
            }

            // Re-derivar la KEK desde owner_secret + machine_id + kek_salt y
            // confirmar que coincide con la KEK recuperada con la passphrase.
            // Si no coincide, re-sellar la KEK incorrecta dejaría al operador
            // bloqueado tanto por TPM como por passphrase.
            var machineId = await _machineId.GetOrGenerateAsync(cancellationToken).ConfigureAwait(false);
            // This is the same derivation as InitializeAsync, so the result matches the original
            // KEK only if both the machine id and the owner secret are unchanged.
            var kekFromOwner = HkdfHelper.DeriveKek(machineId, ownerSecret, config.KekSalt!);

            var recoveryKey = _keyDerivation.DeriveKey(recoveryPassphrase, config.RecoverySalt!, KekLength);
            var kekFromRecovery = new byte[KekLength];
            // Set only by the constant-time comparison below; the later steps run only when it is
            // true.
            var validated = false;

            try
            {
                try
                {
                    using var aes = new AesGcm(recoveryKey, TagLength);
                    // A tag mismatch here comes from a wrong passphrase or altered stored data;
                    // both are reported as IncorrectRecoveryPassphraseException.
                    aes.Decrypt(config.RecoveryKekIv!, config.RecoveryKekBlob!, config.RecoveryKekTag!, kekFromRecovery);
                }
                catch (AuthenticationTagMismatchException)
                {
                    throw new IncorrectRecoveryPassphraseException();
                }

                // Constant-time comparison of the two 32-byte keys, so the comparison time does
                // not depend on where the keys first differ.
                validated = CryptographicOperations.FixedTimeEquals(kekFromOwner, kekFromRecovery);
                if (!validated)
                {
                    await EmitSingleEventAsync(
                        auditLog,
                        "VAULT_TPM_SEAL_FAILED",
                        new { reason = "reseal_secret_mismatch" },
                        empresaId: null,
                        userId: null,
                        cancellationToken).ConfigureAwait(false);
                    throw new IncorrectRecoveryPassphraseException();
                }

                // Unlike initialization, reseal needs a TPM: any status other than Available
                // aborts before the config or the pinned key changes.
                var probe = await _tpmSealProvider.ProbeAsync(cancellationToken).ConfigureAwait(false);
                if (probe.Status != TpmCapabilityStatus.Available)
                {
                    throw new TpmUnavailableForResealException(probe.Status.ToString());
                }

                // Leer hash del baseline anterior para el audit trail.
                var oldPcrHash = HashPcrBaseline(config.PcrBaselineJson);

                // Re-leer PCRs y re-sellar contra los valores ACTUALES del sistema.
                var pcrs = await _tpmSealProvider.ReadPcrValuesAsync(SealedPcrIndices, cancellationToken).ConfigureAwait(false);
                // The seal is bound to freshly read values of PCR 0 and PCR 7, replacing the
                // previous blob.
                var newSealBlob = await _tpmSealProvider.SealAsync(kekFromOwner, pcrs, cancellationToken).ConfigureAwait(false);

                // The config is changed in memory first and saved by the upsert just below.
                config.TpmSealBlob = newSealBlob;
                config.PcrBaselineJson = BuildPcrBaselineJson(pcrs);
                config.SealedAt = _time.GetUtcNow();

                await vaultConfigRepo.UpsertAsync(config, cancellationToken).ConfigureAwait(false);

                // Recomputed from the saved JSON so the audit entry compares old and new baseline
                // hashes.
                var newPcrHash = HashPcrBaseline(config.PcrBaselineJson);

                // Mantener el vault unlocked. Sustituye el pin anterior y limpia
                // el buffer previo.
                PinKek(kekFromOwner);
                kekFromOwner = Array.Empty<byte>(); // ya pinned internamente, evitar zero-on-dispose accidental

                await EmitSingleEventAsync(
                    auditLog,
                    "VAULT_RESEALED",
                    new { pcr_old = oldPcrHash, pcr_new = newPcrHash },
                    empresaId: null,
                    userId: null,
                    cancellationToken).ConfigureAwait(false);

                _logger.LogInformation(
                    "Vault re-sellado contra PCRs actuales. pcr_new={PcrNew}",
                    newPcrHash);
            }
            finally
            {
                // Both temporary buffers are wiped on every exit; kekFromOwner is wiped only if it
                // was not handed to PinKek, which leaves it as a zero-length array.
                CryptographicOperations.ZeroMemory(recoveryKey);
                CryptographicOperations.ZeroMemory(kekFromRecovery);
                if (kekFromOwner.Length > 0)
                {
                    CryptographicOperations.ZeroMemory(kekFromOwner);
                }
            }
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>
    /// Decrypts the company's SOL clave into a pinned buffer, audits the use, passes the clave as a
    /// string to the action and wipes the buffer however the action ends.
    /// </summary>
    public async Task<T> UseAsync<T>(
        Guid empresaId,
        string operationName,
        Func<string, CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operationName);
        ArgumentNullException.ThrowIfNull(action);

        // Checks the unlocked state without waiting on _stateLock, like GetApiCredentialsAsync.
        if (!_isUnlocked || _kek is null)
        {
            throw new VaultLockedException();
        }

        // The operation name is validated before any scope or database access.
        if (!SolOperation.IsValid(operationName))
        {
            throw new UnknownSolOperationException(operationName);
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var solRepo = scope.ServiceProvider.GetRequiredService<ISolCredentialRepository>();
        var auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

        var credential = await solRepo.GetActiveByEmpresaIdForVaultUseAsync(empresaId, cancellationToken).ConfigureAwait(false)
            ?? throw new SolCredentialNotFoundException(empresaId);

        // A record missing its ciphertext, IV or tag is reported as not found, the same as a
        // missing record.
        if (credential.ClaveCifrada is null || credential.Iv is null || credential.AuthTag is null)
        {
            throw new SolCredentialNotFoundException(empresaId);
        }

        byte[]? plaintext = null;
        // Left as default until Alloc succeeds, so the IsAllocated check in the finally covers a
        // failure before pinning.
        GCHandle plaintextHandle = default;
        try
        {
            // Buffer pinned ANTES de Decrypt para que el GC no pueda moverlo
            // y dejar una copia residual que ZeroMemory no alcance.
            plaintext = new byte[credential.ClaveCifrada.Length];
            // Pinned before the probe and the decryption, so the test hook sees the same buffer
            // that is later zeroed.
            plaintextHandle = GCHandle.Alloc(plaintext, GCHandleType.Pinned);

            // Hook de testing. Permite capturar la referencia al buffer pinned
            // para verificar que ZeroMemory limpia el plaintext en el finally.
            PlaintextBufferProbeForTests?.Invoke(plaintext);

            using (var aes = new AesGcm(_kek, TagLength))
            {
                // The company id is the AAD here too, so a blob stored under another company fails
                // the tag check and throws.
                aes.Decrypt(
                    credential.Iv,
                    credential.ClaveCifrada,
                    credential.AuthTag,
                    plaintext,
                    associatedData: empresaId.ToByteArray());
            }

            // La zero-on-dispose corre en el `finally` para que NINGUNA cancelación
            // de `action.Invoke` deje el buffer del plaintext en memoria.
            var plaintextStr = Encoding.UTF8.GetString(plaintext);

            // SOL_USED is appended before the action runs, so a use is recorded even if the action
            // fails, and a failed append stops the action from receiving the clave;
            // ciphertext_length equals the clave's UTF-8 byte count.
            await EmitSingleEventAsync(
                auditLog,
                "SOL_USED",
                new { empresa_id = empresaId, operation = operationName, ciphertext_length = credential.ClaveCifrada.Length, kek_version = credential.KekVersion },
                empresaId: empresaId,
                userId: null,
                cancellationToken).ConfigureAwait(false);

            // Only the string copy reaches the action; the pinned byte buffer is wiped after the
            // action completes or throws.
            return await action.Invoke(plaintextStr, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (plaintext is not null)
            {
                // The buffer is zeroed while still pinned, and only then is the handle freed.
                CryptographicOperations.ZeroMemory(plaintext);
            }
            if (plaintextHandle.IsAllocated)
            {
                plaintextHandle.Free();
            }
        }
    }

    /// <summary>
    /// Seal attempt for InitializeAsync that returns the audit event type and payload instead of
    /// throwing, so initialization never aborts on a TPM problem.
    /// </summary>
    private async Task<(string EventType, object PayloadObject)> TrySealKekAsync(
        VaultConfig config,
        byte[] kek,
        CancellationToken ct)
    {
        try
        {
            var probe = await _tpmSealProvider.ProbeAsync(ct).ConfigureAwait(false);
            // A TPM that is not Available leaves the config without TPM fields, and the status
            // name becomes the failure reason.
            if (probe.Status != TpmCapabilityStatus.Available)
            {
                _logger.LogWarning(
                    "TPM no disponible ({Reason}). El vault depende de la recovery passphrase en cada restart.",
                    probe.Status);
                return ("VAULT_TPM_SEAL_FAILED", new { reason = probe.Status.ToString() });
            }

            var pcrs = await _tpmSealProvider.ReadPcrValuesAsync(SealedPcrIndices, ct).ConfigureAwait(false);
            var sealBlob = await _tpmSealProvider.SealAsync(kek, pcrs, ct).ConfigureAwait(false);

            // Written into the config object that InitializeAsync saves next, so a successful seal
            // is persisted with the rest of the vault config.
            config.TpmSealBlob = sealBlob;
            config.PcrBaselineJson = BuildPcrBaselineJson(pcrs);

            _logger.LogInformation(
                "KEK sellada con TPM 2.0. seal_blob_bytes={Bytes}",
                sealBlob.Length);

            // The success payload holds only the SHA-256 hex of the PCR baseline, never the seal
            // blob or the raw PCR values.
            return ("VAULT_TPM_SEAL_OK", new { pcr_hash = HashPcrBaseline(config.PcrBaselineJson) });
        }
        catch (Exception ex)
        {
            // Any exception from the probe, the PCR read or the seal is logged and turned into a
            // seal_error failure result.
            _logger.LogWarning(ex, "Falló el seal TPM de la KEK. El vault sigue operativo con recovery passphrase.");
            return ("VAULT_TPM_SEAL_FAILED", new { reason = "seal_error" });
        }
    }

    /// <summary>
    /// Serializes PCR values as JSON with keys in a fixed order, so the same PCR values always give
    /// the same string and the same hash.
    /// </summary>
    private static string BuildPcrBaselineJson(IReadOnlyDictionary<int, byte[]> pcrs)
    {
        // JSON estable: cada indice mapeado a su valor base64. Orden de claves ordinal
        // ascending — el SortedDictionary garantiza estabilidad
        // independientemente de cómo el caller haya construido el dict original.
        var serializable = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
        // For example, indices 0 and 7 give {"pcr0_b64":"…","pcr7_b64":"…"}; ordinal ordering
        // would put "pcr10_b64" before "pcr7_b64".
        foreach (var (index, value) in pcrs)
        {
            serializable[$"pcr{index}_b64"] = Convert.ToBase64String(value);
        }

        return JsonSerializer.Serialize(serializable);
    }

    private static string HashPcrBaseline(string? pcrBaselineJson)
    {
        // A null or empty baseline hashes to an empty string instead of the hash of empty input.
        if (string.IsNullOrEmpty(pcrBaselineJson))
        {
            return string.Empty;
        }
        // A 32-byte SHA-256 digest, returned as 64 uppercase hexadecimal characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(pcrBaselineJson));
        return Convert.ToHexString(bytes);
    }

    public void Dispose()
    {
        // Wipes and unpins the KEK before the semaphore is disposed; later calls that wait on
        // _stateLock throw ObjectDisposedException.
        UnpinAndZeroKek();
        _stateLock.Dispose();
    }

    /// <summary>
    /// Valida una passphrase: ≥12 caracteres después de NFKC normalization
    /// (ADR-005 §2.1.3).
    /// </summary>
    private static void ValidatePassphrase(string passphrase, string paramName)
    {
        // NFKC can change the length: fullwidth letters fold to ASCII and ligatures split, and
        // Length then counts UTF-16 code units.
        var normalized = passphrase.Normalize(System.Text.NormalizationForm.FormKC);
        if (normalized.Length < MinPassphraseLength)
        {
            throw new WeakPassphraseException($"{paramName} debe tener al menos {MinPassphraseLength} caracteres (NFKC).");
        }
    }

    /// <summary>
    /// Pinea la KEK en memoria con un <see cref="GCHandle"/> pinned para que
    /// el GC nunca la mueva, así podemos garantizar zero-on-dispose.
    /// </summary>
    private void PinKek(byte[] kek)
    {
        // The previous KEK is wiped and unpinned first, so swapping keys never leaves the old one
        // in memory.
        UnpinAndZeroKek();
        _kek = kek;
        // The new array stays pinned until the next UnpinAndZeroKek, which frees this handle.
        _kekHandle = GCHandle.Alloc(kek, GCHandleType.Pinned);
        _isUnlocked = true;
    }

    /// <summary>
    /// Works when nothing is pinned: both checks skip and the fields are still reset to the locked
    /// state.
    /// </summary>
    private void UnpinAndZeroKek()
    {
        if (_kek is not null)
        {
            // Zeroed before the handle is freed, so the bytes are wiped while the array cannot
            // move.
            CryptographicOperations.ZeroMemory(_kek);
        }
        if (_kekHandle.IsAllocated)
        {
            _kekHandle.Free();
        }
        _kek = null;
        _isUnlocked = false;
    }

    /// <summary>
    /// The order of each array is the order in which EmitSolEventsAsync appends the events.
    /// </summary>
    private static readonly string[] InitEventTypes = new[] { "VAULT_INITIALIZED", "VAULT_KEK_DERIVED" };
    private static readonly string[] LockEventTypes = new[] { "VAULT_LOCKED" };
    private static readonly string[] StoreEventTypes = new[] { "SOL_STORED" };

    /// <summary>
    /// PCR baseline del sistema: PCR0 (firmware/BIOS measurements), PCR7
    /// (Secure Boot policy). Documentados en ADR-005 §4.4.
    /// </summary>
    private static readonly int[] SealedPcrIndices = new[] { 0, 7 };

    /// <summary>
    /// Emite un evento por cada tipo indicado, con el mismo payload.
    /// </summary>
    private static async Task EmitSolEventsAsync(
        ISolAuditLog auditLog,
        string[] eventTypes,
        Guid? empresaId,
        Guid? userId,
        CancellationToken ct)
    {
        // Each event type gets its own append with an identical payload; empresas_afectadas is
        // always 1, and vault-wide calls serialize empresa_id as null.
        foreach (var eventType in eventTypes)
        {
            var payload = JsonSerializer.Serialize(new { empresa_id = empresaId, empresas_afectadas = 1 });
            await auditLog.AppendAsync(new SolEvent
            {
                EventType = eventType,
                EmpresaId = empresaId,
                UserId = userId,
                PayloadJson = payload,
            }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serializes any payload object with default JsonSerializer settings, so anonymous property
    /// names such as pcr_old appear in the JSON exactly as written.
    /// </summary>
    private static async Task EmitSingleEventAsync(
        ISolAuditLog auditLog,
        string eventType,
        object payloadObject,
        Guid? empresaId,
        Guid? userId,
        CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(payloadObject);
        await auditLog.AppendAsync(new SolEvent
        {
            EventType = eventType,
            EmpresaId = empresaId,
            UserId = userId,
            PayloadJson = payload,
        }, ct).ConfigureAwait(false);
    }
}
