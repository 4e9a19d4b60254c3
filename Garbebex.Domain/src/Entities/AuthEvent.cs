namespace Garbebex.Domain.Entities;

/// <summary>
/// Evento de auth en la cadena append-only con hash chain. Cada escritura calcula
/// <c>sha256(prev_hash || event_type || canonical_json(payload) || created_at)</c>
/// y referencia al evento anterior mediante <c>PrevHash</c>. La verificación recorre la
/// cadena y reporta el ID del primer evento cuyo hash regenerado no coincide,
/// delimitando la zona de tampering.
/// </summary>
public sealed record AuthEvent
{
    public long Id { get; init; }
    public string EventType { get; init; } = string.Empty;
    public Guid? UserId { get; init; }
    public Guid? SessionId { get; init; }
    public Guid? EmpresaId { get; init; }
    public string? IpAddress { get; init; }
    public string? UserAgent { get; init; }
    /// <summary>JSON canonicalizado (orden alfabético) para que el hash sea determinista.</summary>
    public string PayloadJson { get; init; } = "{}";
    /// <summary>
    /// CreatedAt is an input to the hash. Its serialized form must be identical at write and
    /// verification time, or every later event reports as broken.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Holds the Hash of the previous event, so rewriting any earlier event invalidates all events
    /// after it.
    /// </summary>
    public string PrevHash { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
}
