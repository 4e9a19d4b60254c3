using Garbebex.Auth.Audit;
using Garbebex.Domain.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth.TwoFactor;

/// <summary>
/// Operaciones del flow de 2FA (PR-B autenticador movil). Encapsula:
///   * alta de device con validacion de pubkey Ed25519
///   * creacion de challenge defensivo (operaciones en allowlist)
///   * verificacion de firma con replay-protection + auditoria
///   * consulta de estado (poll desde frontend web)
///
/// La aplicacion de la accion sensible que protege el challenge (cerrar
/// periodo, declarar SUNAT, etc) NO vive aqui — el caller (controller HTTP)
/// debe pedirlo tras recibir Status=approved.
/// </summary>
public sealed class TwoFactorService
{
    /// <summary>
    /// PR-CIERRE-3 (mapa NFR-SEC-007): operaciones criticas que exigen
    /// prueba biometrica del lado movil (faceId / fingerprint) ANTES de
    /// firmar el challenge. El flag biometricUsed forma parte del mensaje
    /// firmado del mismo modo que el resto de campos del challenge
    /// (cualquier byte alterado en transito hace fallar la verificacion
    /// Ed25519) — de este modo un actor remoto que intercepte el challenge
    /// NO puede "lavar" la prueba biometrica eliminandola sin invalidar la
    /// firma. La justificacion en claro contra "replay": cada
    /// challenge es single-use (mark-as-approved atomico) y ya esta
    /// ligado a una operacion+entorno especifico via DetailJson
    /// firmado, asi que un par (biometricUsed, signatura) capturado
    /// no se puede reutilizar contra otra operacion.
    ///
    /// El equipo movil envia <c>biometricUsed=true</c> cuando el
    /// usuario paso por faceId/fingerprint en el celular antes de
    /// deslizar a "Aprobar". La UI ResolverChallenge (PR-CIERRE-3) ya
    /// gatea el toggle Aprobar (queda deshabilitado hasta que
    /// <c>useBiometric</c> sea true) — el backend esta defendido por
    /// si un cliente modificado manipula la UI.
    ///
    /// El catalogo es Ordinal-sensitive igual que <see cref="AllowedOperations"/>
    /// para evitar cultural-aware matching en strings ANSI estables.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, bool> OperationRequiresBiometric =
        new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            // Critica: cambia el calendario contable de la adoptante.
            ["CERRAR_PERIODO"] = true,
            // Critica: transmision a SUNAT (obligacion fiscal).
            ["DECLARAR_SUNAT"] = true,
            // Critica: rotacion de credencial pre-PR-CIERRE-2, sigue
            // disponible en el motor de operaciones aunque no tenga
            // wizard en MAUI todavia.
            ["CAMBIO_PASSWORD"] = true,
            // Critica: descarga de backup (release gate PR-E + futura
            // descarga de soporte). El backup gzipped es material
            // suficiente para sustraer toda la BD del tenant.
            ["DESCARGA_BD"] = true,
            // No critica: el flow de aprobacion de usuario es la propia
            // autorizacion del admin y solo modifica estado en el mismo
            // pool DBA-owned. Ningun byte fiscal cambia, y añadir biometria
            // aqui solo agregaria friccion al tenant. Mantenemos false
            // explicitamente para que el test de cobertura del catalogo
            // documente la decision (vs un olvido silencioso de la
            // operacion por parte del equipo de producto).
            ["APROBAR_USUARIO"] = false,
        };

    /// <summary>
    /// The list is built from the biometric catalog keys, so every allowed operation has an
    /// explicit biometric decision. Adding an operation means adding it to the dictionary only.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedOperations =
        new List<string>(OperationRequiresBiometric.Keys);

    private readonly IMobileDeviceRepository _devices;
    private readonly IAuthChallengeRepository _challenges;
    private readonly IEd25519Verifier _verifier;
    private readonly IOptionsMonitor<TwoFactorOptions> _options;
    private readonly TimeProvider _time;
    private readonly IAuthAuditLog _audit;
    private readonly IAuditContext _auditContext;
    private readonly ILogger<TwoFactorService> _logger;

    public TwoFactorService(
        IMobileDeviceRepository devices,
        IAuthChallengeRepository challenges,
        IEd25519Verifier verifier,
        IOptionsMonitor<TwoFactorOptions> options,
        TimeProvider time,
        IAuthAuditLog audit,
        IAuditContext auditContext,
        ILogger<TwoFactorService> logger)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _challenges = challenges ?? throw new ArgumentNullException(nameof(challenges));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _auditContext = auditContext ?? throw new ArgumentNullException(nameof(auditContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private async Task EmitAuditAsync(
        string eventType,
        Guid? userId,
        object payload,
        CancellationToken cancellationToken)
    {
        await _audit.AppendAsync(new AuthEvent
        {
            EventType = eventType,
            UserId = userId,
            IpAddress = _auditContext.IpAddress,
            UserAgent = _auditContext.UserAgent,
            PayloadJson = PiiRedactionFormatter.Redact(System.Text.Json.JsonSerializer.Serialize(payload)),
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Registra un dispositivo movil para el usuario. Devuelve el device
    /// creado, o el motivo de rechazo (validacion, clave duplicada o
    /// limite de devices alcanzado).
    /// </summary>
    public async Task<DeviceRegisterResult> RegisterDeviceAsync(
        Guid userId,
        string deviceName,
        string platform,
        string publicKeyBase64,
        string? pushToken,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return new DeviceRegisterResult.ValidationFailure(nameof(deviceName), "required");
        }
        // The match is case-sensitive, so "iOS" or "Android" is rejected.
        if (platform != "ios" && platform != "android")
        {
            return new DeviceRegisterResult.ValidationFailure(
                nameof(platform), "must be 'ios' or 'android'");
        }
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return new DeviceRegisterResult.ValidationFailure("publicKey", "required");
        }

        byte[] pubKey;
        try
        {
            pubKey = Convert.FromBase64String(publicKeyBase64);
        }
        catch (FormatException)
        {
            return new DeviceRegisterResult.ValidationFailure(
                "publicKey", "must be valid base64");
        }
        // Ed25519 public keys are 32 bytes. Rejecting other lengths here keeps unusable keys out
        // of storage.
        if (pubKey.Length != 32)
        {
            return new DeviceRegisterResult.ValidationFailure(
                "publicKey", "must decode to exactly 32 bytes (Ed25519)");
        }

        // Pre-validamos el par (user, public_key) para devolver un
        // duplicado explicito antes de intentar el alta.
        var dup = await _devices.FindByUserAndPublicKeyAsync(userId, publicKeyBase64, cancellationToken)
            .ConfigureAwait(false);
        if (dup is not null)
        {
            return new DeviceRegisterResult.DuplicatePublicKey();
        }

        var existingCount = await _devices.CountByUserAsync(userId, cancellationToken).ConfigureAwait(false);
        var maxDevices = _options.CurrentValue.MaxDevicesPerUser;
        // The limit is read live from options, so lowering it blocks new registrations without
        // removing existing devices. The count check is not atomic with the insert that follows.
        if (existingCount >= maxDevices)
        {
            return new DeviceRegisterResult.MaxDevicesReached(maxDevices);
        }

        var device = new MobileDevice
        {
            UserId = userId,
            DeviceName = deviceName.Trim(),
            Platform = platform,
            PublicKey = publicKeyBase64,
            PushToken = string.IsNullOrWhiteSpace(pushToken) ? null : pushToken!.Trim(),
        };

        await _devices.CreateAsync(device, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "2fa_device_registered user_id={UserId} device_id={DeviceId} platform={Platform}",
            userId, device.Id, platform);
        await EmitAuditAsync(
            "DEVICE_REGISTERED",
            userId,
            new { device_id = device.Id, device_name = device.DeviceName, platform },
            cancellationToken).ConfigureAwait(false);
        return new DeviceRegisterResult.Success(device);
    }

    /// <summary>
    /// Actualiza el push_token de un device registrado del mismo user (el
    /// equipo movil rota el FCM/APNs token tras upgrade del SO o
    /// reinstalacion). El owner-check (device.UserId == userId) lo resuelve
    /// el repositorio; este metodo devuelve <c>true/false</c> segun se haya
    /// actualizado o no.
    /// </summary>
    public async Task<bool> UpdatePushTokenAsync(
        Guid deviceId,
        Guid userId,
        string pushToken,
        CancellationToken cancellationToken)
    {
        var updated = await _devices.UpdatePushTokenAsync(deviceId, userId, pushToken, cancellationToken).ConfigureAwait(false);
        // The repository returns false when the device does not exist or belongs to another user.
        // Only successful updates are logged, and only whether a token is present, never its
        // value.
        if (updated)
        {
            _logger.LogInformation(
                "2fa_push_token_updated user_id={UserId} device_id={DeviceId} present={Present}",
                userId, deviceId, !string.IsNullOrWhiteSpace(pushToken));
        }
        return updated;
    }

    /// <summary>
    /// Crea un challenge de 2FA para una operacion sensible. Devuelve el
    /// challenge persistido (con Id + ExpiresAt) — el caller es responsable
    /// de exponer Id al cliente movil via push/QR.
    /// </summary>
    /// <exception cref="ArgumentException">Operacion desconocida o DetailJson invalido.</exception>
    public async Task<AuthChallenge> CreateChallengeAsync(
        Guid userId,
        string operation,
        string detailJson,
        CancellationToken cancellationToken)
    {
        // The operation must be an exact, case-sensitive match against the catalog. Anything else
        // throws before anything is persisted.
        if (!AllowedOperations.Contains(operation))
        {
            throw new ArgumentException(
                $"operation '{operation}' is not in the allowed list",
                nameof(operation));
        }
        try
        {
            // The JSON is parsed only to reject malformed input. The original string is stored
            // unchanged because the signed message is built from these exact characters.
            using var _ = System.Text.Json.JsonDocument.Parse(detailJson);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ArgumentException(
                "detailJson must be valid JSON", nameof(detailJson), ex);
        }

        var now = _time.GetUtcNow();
        var ttl = _options.CurrentValue.ChallengeTtl;
        var challenge = new AuthChallenge
        {
            UserId = userId,
            Operation = operation,
            DetailJson = detailJson,
            ExpiresAt = now.Add(ttl),
        };

        var persisted = await _challenges.CreateAsync(challenge, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "2fa_challenge_created user_id={UserId} challenge_id={ChallengeId} operation={Operation}",
            userId, persisted.Id, operation);
        await EmitAuditAsync(
            "2FA_CHALLENGE_ISSUED",
            userId,
            new { challenge_id = persisted.Id, operation },
            cancellationToken).ConfigureAwait(false);
        return persisted;
    }

    /// <summary>
    /// Verifica y consume una respuesta del movil. Mapea cada rama a un
    /// nombre logico:
    ///   * Challenge desconocido               -> ChallengeNotFound
    ///   * Pasado ExpiresAt                    -> ChallengeExpired (+ auditoria)
    ///   * Ya resuelto (approve/reject)        -> AlreadyResolved (anti-replay)
    ///   * Device desconocido                  -> DeviceNotFound
    ///   * Device de otro user (cross-tenant)  -> DeviceUserMismatch
    ///   * |now - timestampUnixSeconds| &gt; skew  -> TimestampOutOfSkew
    ///   * Signature Ed25519 invalida            -> InvalidSignature
    ///   * Operacion sensible sin biometria      -> BiometricRequired (PR-CIERRE-3)
    ///   * Match                               -> Success con status aplicado
    ///
    /// Atomicidad: las transiciones approve/reject pasan por
    /// <see cref="IAuthChallengeRepository.TryMarkApprovedAsync"/> /
    /// <see cref="IAuthChallengeRepository.TryMarkRejectedAsync"/> (UPDATE
    /// con guard <c>approved_at IS NULL AND rejected_at IS NULL</c>). Si
    /// dos hilos pasan la verificacion de signature compuesta+expiry y
    /// disparan la transicion en paralelo, solo gana el primero y el
    /// segundo recibe un 409 AlreadyResolved.
    ///
    /// El validador de biometria corre entre la verificacion de firma y la
    /// transicion atomica: si la operacion requiere biometria y el cliente
    /// llega con biometricUsed=false, se rechaza sin consumir el challenge
    /// — el handler MAUI no debe disparar un signOff con
    /// biometricUsed=false, pero en caso de bug en el cliente o upgrade en
    /// curso, el backend defiende el invariante de seguridad sin marcar el
    /// challenge como aprobado (lo que dejaria al usuario sin opcion de
    /// reintentar via biometria).
    /// </summary>
    public async Task<VerifyChallengeResult> VerifyChallengeAsync(
        Guid challengeId,
        Guid deviceId,
        bool approved,
        bool biometricUsed,
        long timestampUnixSeconds,
        string signatureBase64,
        CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        var opts = _options.CurrentValue;

        var challenge = await _challenges.FindByIdAsync(challengeId, cancellationToken).ConfigureAwait(false);
        if (challenge is null)
        {
            return new VerifyChallengeResult.ChallengeNotFound();
        }
        // The comparison is strict, so a response at exactly ExpiresAt is still accepted. Only
        // expiry is audited among the pre-signature failures.
        if (challenge.ExpiresAt < now)
        {
            await EmitAuditAsync(
                "2FA_EXPIRED",
                challenge.UserId,
                new { challenge_id = challengeId, device_id = deviceId, operation = challenge.Operation },
                cancellationToken).ConfigureAwait(false);
            return new VerifyChallengeResult.ChallengeExpired();
        }
        // This early check lets a resolved challenge fail fast without device lookups or signature
        // work. It does not replace the atomic guard below.
        if (challenge.ApprovedAt is not null || challenge.RejectedAt is not null)
        {
            var prev = challenge.ApprovedAt is not null ? "approved" : "rejected";
            return new VerifyChallengeResult.AlreadyResolved(prev);
        }

        var device = await _devices.FindByIdAsync(deviceId, cancellationToken).ConfigureAwait(false);
        if (device is null)
        {
            return new VerifyChallengeResult.DeviceNotFound();
        }
        // A device may only answer challenges of its own user. Without this check, any registered
        // key could approve another user's operation.
        if (device.UserId != challenge.UserId)
        {
            return new VerifyChallengeResult.DeviceUserMismatch();
        }

        // This bounds how old or how far ahead the device clock may be. With a 60 s skew and now =
        // 1000, timestamps from 940 to 1060 pass and 1061 fails. The timestamp is signed, so it
        // cannot be shifted without breaking verification.
        var nowUnix = now.ToUnixTimeSeconds();
        var skewSeconds = (long)opts.TimestampSkew.TotalSeconds;
        if (Math.Abs(nowUnix - timestampUnixSeconds) > skewSeconds)
        {
            return new VerifyChallengeResult.TimestampOutOfSkew();
        }

        // A stored key or supplied signature that is not valid base64 is reported as
        // InvalidSignature rather than thrown. The verifier is never called with undecodable
        // input.
        var pubKeyBytes = TryDecodeBase64(device.PublicKey);
        var sigBytes = TryDecodeBase64(signatureBase64);
        if (pubKeyBytes is null || sigBytes is null)
        {
            return new VerifyChallengeResult.InvalidSignature();
        }

        // The message covers the challenge id, operation, DetailJson, the approve/reject choice,
        // the biometric flag and the timestamp. A signature for one challenge or choice therefore
        // never verifies for another. Any field added to the signed payload must be added here and
        // on the device in the same way.
        var message = ChallengeMessageBuilder.Build(
            challenge.Id,
            challenge.Operation,
            challenge.DetailJson,
            approved: approved,
            biometricUsed: biometricUsed,
            timestampUnixSeconds: timestampUnixSeconds);

        // A failed verification leaves the challenge pending, so a later correct response can
        // still resolve it within the TTL.
        if (!_verifier.Verify(pubKeyBytes, message, sigBytes))
        {
            _logger.LogInformation(
                "2fa_verify_invalid_signature challenge_id={ChallengeId} device_id={DeviceId}",
                challengeId, deviceId);
            await EmitAuditAsync(
                "2FA_INVALID_SIGNATURE",
                challenge.UserId,
                new { challenge_id = challengeId, device_id = deviceId, operation = challenge.Operation },
                cancellationToken).ConfigureAwait(false);
            return new VerifyChallengeResult.InvalidSignature();
        }

        // Biometrics are enforced only on approvals, so a rejection of a critical operation never
        // needs them. The check runs after the signature so that biometricUsed has already been
        // proven to be part of the signed message, and before the transition so that the challenge
        // stays unresolved and the user can retry with biometrics. An operation missing from the
        // catalog gets no requirement, but creation only accepts catalog keys.
        if (approved && OperationRequiresBiometric.TryGetValue(challenge.Operation, out var requiresBio) && requiresBio && !biometricUsed)
        {
            _logger.LogInformation(
                "2fa_verify_biometric_required challenge_id={ChallengeId} device_id={DeviceId} operation={Operation}",
                challengeId, deviceId, challenge.Operation);
            return new VerifyChallengeResult.BiometricRequired(challenge.Operation);
        }

        // The repository's guarded update makes resolution single-use. Of two concurrent valid
        // responses only one gets true, and the other falls through to AlreadyResolved. This
        // repeats the check on the fields read earlier because those values may be stale by now.
        bool transitioned = approved
            ? await _challenges.TryMarkApprovedAsync(
                challengeId, deviceId, signatureBase64, now, cancellationToken).ConfigureAwait(false)
            : await _challenges.TryMarkRejectedAsync(
                challengeId, deviceId, signatureBase64, now, cancellationToken).ConfigureAwait(false);
        // A false result here means another writer resolved the challenge between the read and the
        // update. The prev label is inferred from this call's direction and not read back from
        // storage.
        if (!transitioned)
        {
            var prev = approved ? "rejected" : "approved";
            return new VerifyChallengeResult.AlreadyResolved(prev);
        }

        var statusFinal = approved ? "approved" : "rejected";
        _logger.LogInformation(
            "2fa_verify_ok challenge_id={ChallengeId} device_id={DeviceId} status={Status}",
            challengeId, deviceId, statusFinal);
        await EmitAuditAsync(
            approved ? "2FA_CONFIRMED" : "2FA_REJECTED",
            challenge.UserId,
            new { challenge_id = challengeId, device_id = deviceId, operation = challenge.Operation, biometric_used = biometricUsed },
            cancellationToken).ConfigureAwait(false);
        return new VerifyChallengeResult.Success(statusFinal);
    }

    /// <summary>
    /// Consulta el estado de un challenge (poll desde el frontend web).
    /// <paramref name="userIdHint"/> es un guard contra enumeracion
    /// cross-tenant: si el challenge no es del user solicitante devolvemos
    /// "not_found" en lugar de "approved"/"rejected" sin aceptar la consulta.
    /// </summary>
    public async Task<ChallengeStatusView> GetStatusAsync(
        Guid challengeId,
        Guid userIdHint,
        CancellationToken cancellationToken)
    {
        var challenge = await _challenges.FindByIdAsync(challengeId, cancellationToken).ConfigureAwait(false);
        // A missing challenge and another user's challenge give the same answer, so a caller
        // cannot learn which ids exist.
        if (challenge is null || challenge.UserId != userIdHint)
        {
            return new ChallengeStatusView(challengeId, "not_found", null);
        }

        var now = _time.GetUtcNow();
        string status;
        DateTimeOffset? respondedAt = null;
        // Resolution takes precedence over expiry. A challenge approved before expiring keeps
        // reporting approved afterwards.
        if (challenge.ApprovedAt is not null)
        {
            status = "approved";
            respondedAt = challenge.ApprovedAt;
        }
        else if (challenge.RejectedAt is not null)
        {
            status = "rejected";
            respondedAt = challenge.RejectedAt;
        }
        else if (challenge.ExpiresAt < now)
        {
            status = "expired";
        }
        else
        {
            status = "pending";
        }

        return new ChallengeStatusView(challenge.Id, status, respondedAt);
    }

    public Task<IReadOnlyList<AuthChallenge>> ListPendingAsync(Guid userId, CancellationToken cancellationToken)
    {
        // The current time is passed in so the repository can exclude expired challenges by the
        // same clock as the rest of the service.
        var now = _time.GetUtcNow();
        return _challenges.ListPendingByUserAsync(userId, now, cancellationToken);
    }

    private static byte[]? TryDecodeBase64(string s)
    {
        try
        {
            return Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
