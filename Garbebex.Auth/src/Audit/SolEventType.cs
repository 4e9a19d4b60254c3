namespace Garbebex.Auth.Audit;

/// <summary>
/// Canonical event_type values written to auth_events (PG-
/// migrated) for every SOL Vault lifecycle and KEK event.
/// </summary>
public static class SolEventType
{
    // --- Master PIN / KEK derivation ---

    /// <summary>
    /// First-run organizational Master PIN setup. Creates the wrapped KEK + recovery KEK.
    /// </summary>
    public const string VAULT_INITIALIZED = "VAULT_INITIALIZED";

    /// <summary>
    /// Master PIN re-derived after a successful unlock event.
    /// </summary>
    public const string VAULT_RESEALED = "VAULT_RESEALED";

    /// <summary>
    /// Vault locked due to inactivity timeout (10 minutes).
    /// </summary>
    public const string VAULT_LOCKED = "VAULT_LOCKED";

    /// <summary>
    /// Vault unlocked by Master PIN.
    /// </summary>
    public const string VAULT_UNLOCKED = "VAULT_UNLOCKED";

    /// <summary>
    /// KEK derived. Emitted by the derivation hot path (one event per unlock)
    /// per SOL Vault contract.
    /// </summary>
    public const string VAULT_KEK_DERIVED = "VAULT_KEK_DERIVED";

    /// <summary>
    /// TPM/NCrypt persisted KEK seal succeeded. Per-operation seal events keep the
    /// append-only TPM latency chain verifiable before and after key rotation.
    /// </summary>
    public const string VAULT_TPM_SEAL_OK = "VAULT_TPM_SEAL_OK";

    /// <summary>
    /// TPM/NCrypt persisted KEK seal failed. Reason is carried in payload_json.
    /// </summary>
    public const string VAULT_TPM_SEAL_FAILED = "VAULT_TPM_SEAL_FAILED";

    /// <summary>
    /// TPM/NCrypt persisted KEK unseal succeeded. Per-operation unseal events
    /// preserve persisted-KEK latency after key rotation.
    /// </summary>
    public const string VAULT_TPM_UNSEAL_OK = "VAULT_TPM_UNSEAL_OK";

    /// <summary>
    /// TPM/NCrypt persisted KEK unseal failed. Reason is carried in payload_json.
    /// </summary>
    public const string VAULT_TPM_UNSEAL_FAILED = "VAULT_TPM_UNSEAL_FAILED";

    /// <summary>
    /// Challenge/response handshake challenge issued (60s TTL).
    /// </summary>
    public const string VAULT_UNLOCK_CHALLENGE_ISSUED = "VAULT_UNLOCK_CHALLENGE_ISSUED";

    /// <summary>
    /// Verify endpoint rejected a signed response. Reason codes: timeout |
    /// invalid_signature | nonce_expired | replay.
    /// </summary>
    public const string VAULT_UNLOCK_VERIFY_REJECTED = "VAULT_UNLOCK_VERIFY_REJECTED";

    // --- SOL credential lifecycle ---

    /// <summary>
    /// New RUC + Clave SOL stored via wrap → encrypt → persist.
    /// </summary>
    public const string SOL_STORED = "SOL_STORED";

    /// <summary>
    /// Clave SOL fetched via unwrap → decrypt for a SUNAT operation.
    /// </summary>
    public const string SOL_USED = "SOL_USED";

    /// <summary>
    /// New Clave SOL saved for an existing RUC (replaces prior record).
    /// </summary>
    public const string SOL_ROTATED = "SOL_ROTATED";

    /// <summary>
    /// RUC removed from vault; encrypted blob deleted.
    /// </summary>
    public const string SOL_DELETED = "SOL_DELETED";

    // --- SUNAT empresa management (Slice 1, 2026-05-16) ---

    /// <summary>
    /// New empresa registered against the vault. SolId links to the existing SOL.
    /// </summary>
    public const string EMPRESA_CREATED = "EMPRESA_CREATED";

    /// <summary>
    /// Empresa deleted. Cascades to user_empresa grants.
    /// </summary>
    public const string EMPRESA_DELETED = "EMPRESA_DELETED";

    /// <summary>
    /// User granted access to an empresa (accountant role).
    /// </summary>
    public const string USER_EMPRESA_GRANTED = "USER_EMPRESA_GRANTED";

    /// <summary>
    /// User's empresa access revoked.
    /// </summary>
    public const string USER_EMPRESA_REVOKED = "USER_EMPRESA_REVOKED";

    /// <summary>
    /// SUNAT client_id/client_secret paired on an empresa's SOL (first-time save).
    /// </summary>
    public const string CLIENTE_API_CREATED = "CLIENTE_API_CREATED";

    /// <summary>
    /// Cached SUNAT cliente_api reused without re-prompting the user.
    /// </summary>
    public const string CLIENTE_API_REUSED = "CLIENTE_API_REUSED";

    /// <summary>
    /// SUNAT client_id/client_secret rejected — see error_code in payload_json.
    /// </summary>
    public const string CLIENTE_API_FAILED = "CLIENTE_API_FAILED";

    // --- Import observability (additive to Slice 1; populates afecta_igv BEFORE flip) ---

    /// <summary>
    /// RCE import succeeded; rows_imported + rows_afecta_igv denominator set in payload.
    /// Required for SupportsKhipu() to toggle to false.
    /// </summary>
    public const string IMPORT_RCE_OK = "IMPORT_RCE_OK";

    /// <summary>
    /// RCE import failed before any DB write (validation/parse/SUNAT error).
    /// </summary>
    public const string IMPORT_RCE_FAIL = "IMPORT_RCE_FAIL";

    /// <summary>
    /// First RVIE import for this company/period (no prior PLE/RVIE rows).
    /// </summary>
    public const string IMPORT_RVIE_OK = "IMPORT_RVIE_OK";

    /// <summary>
    /// RVIE import failed before any DB write.
    /// </summary>
    public const string IMPORT_RVIE_FAIL = "IMPORT_RVIE_FAIL";

    /// <summary>
    /// RVIE re-import detected DIFFERENT totals for an existing (company_id,
    /// period_iso, numero_ce) tuple and rebound SourceImportId to the re-import.
    /// The prior record's pre-rebind state landed here so the audit trail
    /// preserves before/after. Payload carries prior_source_import_id,
    /// numero_ce, and the diff fields rendered as JSON strings.
    /// Required by the RVIE persist hook + RvieMappingService.RebindExisting.
    /// </summary>
    public const string RCE_RECORD_PATCHED = "RCE_RECORD_PATCHED";

    /// <summary>
    /// RVIE re-import detected DIFFERENT totals for an existing (company_id,
    /// period_iso, numero_ce) tuple and rebound SourceImportId to the re-import.
    /// Mirrors RCE_RECORD_PATCHED for the RVIE easy-rent / UIT-exempt path.
    /// </summary>
    public const string RVIE_RECORD_PATCHED = "RVIE_RECORD_PATCHED";

    /// <summary>
    /// Every constant above must appear here. Values are stored as plain strings in auth_events, so
    /// renaming a constant's value breaks matching against rows already written and hash-chained.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        VAULT_INITIALIZED,
        VAULT_RESEALED,
        VAULT_LOCKED,
        VAULT_UNLOCKED,
        VAULT_KEK_DERIVED,
        VAULT_TPM_SEAL_OK,
        VAULT_TPM_SEAL_FAILED,
        VAULT_TPM_UNSEAL_OK,
        VAULT_TPM_UNSEAL_FAILED,
        VAULT_UNLOCK_CHALLENGE_ISSUED,
        VAULT_UNLOCK_VERIFY_REJECTED,
        SOL_STORED,
        SOL_USED,
        SOL_ROTATED,
        SOL_DELETED,
        EMPRESA_CREATED,
        EMPRESA_DELETED,
        USER_EMPRESA_GRANTED,
        USER_EMPRESA_REVOKED,
        CLIENTE_API_CREATED,
        CLIENTE_API_REUSED,
        CLIENTE_API_FAILED,
        IMPORT_RCE_OK,
        IMPORT_RCE_FAIL,
        IMPORT_RVIE_OK,
        IMPORT_RVIE_FAIL,
        RCE_RECORD_PATCHED,
        RVIE_RECORD_PATCHED,
    };
}
