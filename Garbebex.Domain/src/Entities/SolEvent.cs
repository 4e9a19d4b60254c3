namespace Garbebex.Domain.Entities;

/// <summary>
/// Log inmutable de toda operación sobre las credenciales SOL. Hash-chain
/// SHA-256 — si alguien altera un registro pasado, queda evidencia forense.
/// </summary>
/// <remarks>
/// Estrictamente aditivo: NO se ALTER ni DELETE de eventos existentes. Cualquier
/// fix de hash-chain se hace insertando un evento "CHAIN_REPAIR" que explica la
/// causa, jamás destruyendo evidencia.
/// </remarks>
public sealed record SolEvent
{
    /// <summary>
    /// As a record, instances compare by value, so two events with identical fields are equal.
    /// </summary>
    public long Id { get; init; }

    /// <summary>SOL_CREDENTIAL_STORED / SOL_CREDENTIAL_REVEALED / SOL_LOGIN_OK / SOL_LOGIN_FAILED.</summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>
    /// EmpresaId and UserId are nullable yet part of the hash, so a null must always render the
    /// same way.
    /// </summary>
    public Guid? EmpresaId { get; init; }

    public Guid? UserId { get; init; }

    /// <summary>clear = escribir credencial; reveal = leer; sync = uso en auth.</summary>
    public string Operation { get; init; } = string.Empty;

    /// <summary>JSON con metadatos del evento (sin secretos en claro).</summary>
    public string PayloadJson { get; init; } = "{}";

    /// <summary>
    /// Its ISO text is hashed; reformatting it invalidates every later link of the chain.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Hash SHA-256 del evento previo. Empty string si es el primero de la vida de la tabla.</summary>
    public string PrevHash { get; init; } = string.Empty;

    /// <summary>SHA-256(PrevHash || EventType || EmpresaId || UserId || Operation || PayloadJson || CreatedAt-ISO).</summary>
    public string Hash { get; init; } = string.Empty;
}
