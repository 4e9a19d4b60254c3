namespace Garbebex.Auth.Audit;

/// <summary>
/// Canonical event_type values written to auth_events for
/// external rules-refresh lifecycle. Each event is HMAC-chained
/// + ECDSA-signed like the Face B feature autodetect events.
/// </summary>
public static class RulesEventType
{
    /// <summary>
    /// New rules version applied. Carries before/after checksums + version numbers.
    /// </summary>
    public const string RULES_UPDATED = "RULES_UPDATED";

    /// <summary>
    /// Remote rules download or verify failed. Carries the rejected version + reason.
    /// </summary>
    public const string RULES_UPDATE_REJECTED = "RULES_UPDATE_REJECTED";

    /// <summary>
    /// Admin invoked the rollback endpoint. Carries version rolled back from + version rolled back to.
    /// </summary>
    public const string RULES_ROLLED_BACK = "RULES_ROLLED_BACK";

    /// <summary>
    /// Keep this list in step with the constants above; a constant left out here is absent from any
    /// enumeration of the set.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        RULES_UPDATED,
        RULES_UPDATE_REJECTED,
        RULES_ROLLED_BACK,
    };

    /// <summary>
    /// Reason codes attached to RULES_UPDATE_REJECTED.
    /// </summary>
    public static class RejectedReason
    {
        /// <summary>
        /// Reason codes are lowercase snake_case strings, unlike the uppercase event types, and are
        /// written into the payload as they stand.
        /// </summary>
        public const string SignatureInvalid = "signature_invalid";
        public const string Sha256Mismatch = "sha256_mismatch";
        public const string SchemaInvalid = "schema_invalid";

        /// <summary>
        /// Keep in step with the reason constants; adding a reason without listing it here leaves
        /// it out of enumerations.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            SignatureInvalid,
            Sha256Mismatch,
            SchemaInvalid,
        };
    }
}
