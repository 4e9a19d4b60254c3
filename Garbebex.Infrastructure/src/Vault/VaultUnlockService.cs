using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Garbebex.Auth;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Models.Vault;
using Garbebex.Auth.TwoFactor;
using Garbebex.Auth.Vault;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Auth.Vault.Tpm;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Vault;

/// <summary>
/// Implementación del desbloqueo remoto Mobile-biométrico del vault-solana
/// (<c>STORY-VAULT-UNLOCK-MOBILE-002</c>). Orquesta las 2 operaciones del flow
/// del ADR-009 Amendment 2026-05-15: <see cref="CreateChallengeAsync"/>
/// (Fase 1, Garbebex Web → backend) y <see cref="VerifyAndUnlockAsync"/>
/// (Fase 3, Garbebex Mobile → backend).
/// </summary>
/// <remarks>
/// <para>
/// <b>Por qué un scope propio</b>: estas operaciones se disparan desde
/// controllers <c>[AllowAnonymous]</c> — no hay usuario autenticado en el
/// request. Igual que <c>DeviceAccountService</c>, resuelven <c>GarbebexDbContext</c>
/// desde un <see cref="IServiceScopeFactory"/> propio y ejecutan bajo
/// <c>WithUserScopeAsync(SystemUserId)</c> para poder escribir a la tabla
/// <c>vault_unlock_challenges</c>, cuya RLS policy exige un principal. El scope
/// del llamador (el del request) carece de principal y la RLS lo rechazaría.
/// </para>
/// <para>
/// <b>Máquina de estados</b>: el challenge arranca <c>PENDING</c>; <c>Verify</c>
/// lo marca <c>VERIFIED</c> (firma válida) / <c>REJECTED</c> (firma inválida) /
/// <c>EXPIRED</c> (TTL agotado). <c>CreateChallengeAsync</c> retorna el
/// challenge en <c>PENDING</c>.
/// </para>
/// <para>
/// <b>Fase 4 condicional</b>: unseal TPM. Sin TPM no hay unseal posible y el
/// verify retorna <c>requires_passphrase</c>.
/// </para>
/// </remarks>
public sealed class VaultUnlockService : IVaultUnlockService
{
    /// <summary>TTL del challenge nonce (ADR-009 Amendment 2026-05-15): 5 min.</summary>
    private static readonly TimeSpan ChallengeTtl = TimeSpan.FromMinutes(5);

    /// <summary>Bytes aleatorios criptográficos del nonce — 32 bytes.</summary>
    private const int NonceLength = 32;

    /// <summary>
    /// Id del system user. Lo usa <c>WithUserScopeAsync</c> para setear el
    /// principal de la sesión RLS en el scope propio que abren estas
    /// operaciones — endpoints anónimos sin request scope (mismo patrón que
    /// <c>DeviceAccountService</c>).
    /// </summary>
    private static readonly Guid SystemUserId =
        Guid.Parse("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Every scoped dependency is resolved per call from a new scope, so only singleton-safe
    /// services are held in fields.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SolVaultService _solVault;
    private readonly ITpmSealProvider _tpmSealProvider;
    private readonly IEd25519Verifier _verifier;
    private readonly TimeProvider _time;
    private readonly ILogger<VaultUnlockService> _logger;

    public VaultUnlockService(
        IServiceScopeFactory scopeFactory,
        SolVaultService solVault,
        ITpmSealProvider tpmSealProvider,
        IEd25519Verifier verifier,
        TimeProvider time,
        ILogger<VaultUnlockService> logger)
    {
        _scopeFactory = scopeFactory
            ?? throw new ArgumentNullException(nameof(scopeFactory));
        _solVault = solVault
            ?? throw new ArgumentNullException(nameof(solVault));
        _tpmSealProvider = tpmSealProvider
            ?? throw new ArgumentNullException(nameof(tpmSealProvider));
        _verifier = verifier
            ?? throw new ArgumentNullException(nameof(verifier));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<VaultUnlockChallengeResponse> CreateChallengeAsync(
        Guid deviceId, string ipAddress, string userAgent, CancellationToken ct)
    {
        await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        GarbebexDbContext db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        IMobileDeviceRepository deviceRepo =
            scope.ServiceProvider.GetRequiredService<IMobileDeviceRepository>();
        IVaultUnlockChallengeRepository challengeRepo =
            scope.ServiceProvider.GetRequiredService<IVaultUnlockChallengeRepository>();
        ISolAuditLog auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

        // Scope system user — endpoint anónimo sin request principal.
        await db.WithUserScopeAsync(SystemUserId, ct).ConfigureAwait(false);

        // A missing device fails before any nonce is generated or stored, so no challenge row or
        // audit event exists for an unknown device.
        MobileDevice device = await deviceRepo.FindByIdAsync(deviceId, ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                $"El device {deviceId} no existe o fue revocado — registrarlo con POST /auth/device/register.");

        // 32 bytes aleatorios criptográficos (CSPRNG).
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);

        DateTimeOffset now = _time.GetUtcNow();
        // Expiry is fixed at creation as CreatedAt plus 5 minutes, e.g. issued at 10:00:00 it
        // expires at 10:05:00; verification compares against this stored value, not the TTL.
        VaultUnlockChallenge challenge = new()
        {
            DeviceId = device.Id,
            ChallengeNonce = nonce,
            Status = "PENDING",
            CreatedAt = now,
            ExpiresAt = now + ChallengeTtl,
            IpAddress = ParseIp(ipAddress),
            UserAgent = string.IsNullOrWhiteSpace(userAgent) ? null : userAgent,
        };

        // The audit event and the response use the persisted entity, so its Id and ExpiresAt are
        // the ones the repository stored.
        VaultUnlockChallenge created =
            await challengeRepo.CreateAsync(challenge, ct).ConfigureAwait(false);

        // Cadena de custodia (hash-chain) — emitir VAULT_UNLOCK_CHALLENGE_ISSUED.
        await auditLog.AppendAsync(new SolEvent
        {
            EventType = "VAULT_UNLOCK_CHALLENGE_ISSUED",
            EmpresaId = null,
            UserId = null,
            PayloadJson = JsonSerializer.Serialize(new
            {
                challenge_id = created.Id,
                device_id = device.Id,
                expires_at = created.ExpiresAt,
            }),
        }, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "Vault-unlock challenge emitido. challenge_id={ChallengeId} device_id={DeviceId}",
            created.Id, device.Id);

        // The nonce is returned as standard base64; the phone signs the raw 32 bytes, which is
        // what VerifyAndUnlockAsync checks against.
        return new VaultUnlockChallengeResponse(
            created.Id,
            Convert.ToBase64String(created.ChallengeNonce),
            created.ExpiresAt);
    }

    /// <inheritdoc />
    public async Task<VaultUnlockVerifyResponse> VerifyAndUnlockAsync(
        Guid challengeId, byte[] signature, CancellationToken ct)
    {
        // A null signature is rejected before opening a scope, so it never touches the challenge
        // state.
        ArgumentNullException.ThrowIfNull(signature);

        await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        GarbebexDbContext db = scope.ServiceProvider.GetRequiredService<GarbebexDbContext>();
        IMobileDeviceRepository deviceRepo =
            scope.ServiceProvider.GetRequiredService<IMobileDeviceRepository>();
        IVaultUnlockChallengeRepository challengeRepo =
            scope.ServiceProvider.GetRequiredService<IVaultUnlockChallengeRepository>();
        IVaultConfigRepository vaultConfigRepo =
            scope.ServiceProvider.GetRequiredService<IVaultConfigRepository>();
        ISolAuditLog auditLog = scope.ServiceProvider.GetRequiredService<ISolAuditLog>();

        await db.WithUserScopeAsync(SystemUserId, ct).ConfigureAwait(false);

        // An unknown id surfaces as a not-pending error with status NOT_FOUND rather than a
        // separate exception type.
        VaultUnlockChallenge challenge = await challengeRepo
            .FindByIdAsync(challengeId, ct).ConfigureAwait(false)
            ?? throw new ChallengeNotPendingException("NOT_FOUND");

        // El challenge debe estar PENDING y no expirado.
        if (challenge.Status != "PENDING")
        {
            // Any non-PENDING status, including VERIFIED, is refused here, so each challenge can
            // be verified at most once.
            throw new ChallengeNotPendingException(challenge.Status);
        }
        // Expiry is checked only after the status check, so an already rejected or verified
        // challenge reports its status, not expiry. A challenge whose ExpiresAt equals now still
        // passes.
        if (challenge.ExpiresAt < _time.GetUtcNow())
        {
            // Expiry is persisted before throwing so later attempts fail on the status check; no
            // audit event is written for it.
            challenge.Status = "EXPIRED";
            await challengeRepo.UpdateStatusAsync(challenge, ct).ConfigureAwait(false);
            throw new ChallengeExpiredException();
        }

        // Verificar la firma Ed25519 contra la public key del device.
        MobileDevice device = await deviceRepo
            .FindByIdAsync(challenge.DeviceId, ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                $"El device {challenge.DeviceId} del challenge ya no existe.");

        // An empty or malformed stored key counts as an invalid signature instead of throwing, so
        // the challenge is still marked REJECTED and audited.
        byte[]? publicKey = TryDecodeBase64(device.PublicKey);
        bool valid = publicKey is not null
            && _verifier.Verify(publicKey, challenge.ChallengeNonce, signature);

        if (!valid)
        {
            // A failed signature consumes the challenge; the phone must request a new one to
            // retry.
            challenge.Status = "REJECTED";
            await challengeRepo.UpdateStatusAsync(challenge, ct).ConfigureAwait(false);

            // Cadena de custodia — el rechazo también se audita.
            await auditLog.AppendAsync(new SolEvent
            {
                EventType = "VAULT_UNLOCK_VERIFY_REJECTED",
                EmpresaId = null,
                UserId = null,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    challenge_id = challenge.Id,
                    device_id = challenge.DeviceId,
                    reason = "invalid_signature",
                }),
            }, ct).ConfigureAwait(false);

            _logger.LogWarning(
                "Vault-unlock verify rechazado — firma Ed25519 inválida. challenge_id={ChallengeId}",
                challenge.Id);
            throw new InvalidSignatureException();
        }

        // The challenge is marked VERIFIED before the unseal attempt, so it is consumed even when
        // the result is requires_passphrase.
        challenge.Status = "VERIFIED";
        challenge.VerifiedAt = _time.GetUtcNow();
        await challengeRepo.UpdateStatusAsync(challenge, ct).ConfigureAwait(false);

        // Fase 4 condicional — unseal TPM si la bóveda está sellada.
        bool unlocked = await TryTpmUnsealAsync(vaultConfigRepo, ct).ConfigureAwait(false);

        // Only a true unseal result is audited as VAULT_UNLOCKED; the passphrase fallback writes
        // only a log line.
        if (unlocked)
        {
            // Cadena de custodia — el desbloqueo efectivo (vía TPM).
            await auditLog.AppendAsync(new SolEvent
            {
                EventType = "VAULT_UNLOCKED",
                EmpresaId = null,
                UserId = null,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    method = "mobile_biometric",
                    challenge_id = challenge.Id,
                    device_id = challenge.DeviceId,
                    tpm_used = true,
                }),
            }, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Vault desbloqueado via mobile biometric + TPM unseal. challenge_id={ChallengeId}",
                challenge.Id);
            // This outcome is also returned when the vault was already unlocked before this
            // request.
            return new VaultUnlockVerifyResponse(
                Status: "unlocked", TpmUsed: true);
        }

        _logger.LogInformation(
            "Vault-unlock verify OK pero sin TPM — requiere passphrase. challenge_id={ChallengeId}",
            challenge.Id);
        return new VaultUnlockVerifyResponse(
            Status: "requires_passphrase", TpmUsed: false);
    }

    /// <summary>
    /// Fase 4 condicional — si la bóveda vive sellada por TPM, la destraba con el
    /// verify mobile exitoso. <c>true</c> = ya desbloqueada (o recién desbloqueada);
    /// <c>false</c> = no se pudo (sin TPM / sin blob / error en el unseal).
    /// </summary>
    private async Task<bool> TryTpmUnsealAsync(
        IVaultConfigRepository vaultConfigRepo, CancellationToken ct)
    {
        // Every failure below, including cancellation, maps to false, so the caller sees
        // requires_passphrase instead of an error.
        try
        {
            // An already unlocked vault skips the config read, the probe and the unseal.
            if (_solVault.IsUnlocked)
            {
                return true; // ya desbloqueada — nada que hacer.
            }

            VaultConfig? config = await vaultConfigRepo.GetAsync(ct).ConfigureAwait(false);
            // Sealing is treated as absent unless a config, a KEK salt and a non-empty seal blob
            // all exist.
            if (config is null || config.KekSalt is null || config.TpmSealBlob is null
                || config.TpmSealBlob.Length == 0)
            {
                return false; // bóveda no sellada con TPM.
            }

            // The probe runs before unseal because a provider without a TPM may throw on unseal.
            TpmCapability capability = await _tpmSealProvider.ProbeAsync(ct).ConfigureAwait(false);
            if (capability.Status != TpmCapabilityStatus.Available)
            {
                _logger.LogWarning(
                    "Vault sellado con TPM pero el TPM no está disponible ({Status}) — el verify cae a requires_passphrase.",
                    capability.Status);
                return false;
            }

            // The unsealed master key is handed straight to the vault; this method keeps no copy
            // in any field.
            byte[] masterKey = await _tpmSealProvider.UnsealAsync(config.TpmSealBlob, ct)
                .ConfigureAwait(false);
            await _solVault.SetKekFromTpmUnsealAsync(masterKey, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Falló el TPM unseal disparado por el vault-unlock mobile — el flow cae a requires_passphrase.");
            return false;
        }
    }

    /// <summary>Parsea la IP del request; <c>null</c> si no es una IP válida.</summary>
    private static IPAddress? ParseIp(string ipAddress)
    {
        // Empty, whitespace or unparsable addresses are stored as null instead of failing
        // challenge creation.
        return string.IsNullOrWhiteSpace(ipAddress)
            || !IPAddress.TryParse(ipAddress, out IPAddress? parsed)
            ? null
            : parsed;
    }

    /// <summary>
    /// Decodifica base64 estándar; <c>null</c> si el string no es un base64 válido
    /// (la public key del device es base64).
    /// </summary>
    private static byte[]? TryDecodeBase64(string? s)
    {
        // Empty or whitespace input returns null without attempting to decode.
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        try
        {
            // Only FormatException is caught; a valid base64 string of any length is returned, and
            // key length is left to the verifier.
            return Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
