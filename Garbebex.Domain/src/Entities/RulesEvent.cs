namespace Garbebex.Domain.Entities;

/// <summary>
/// Evento del reglario IGV publicado por Garbebex. Hash-chain SHA-256: cada evento
/// referencia el hash del evento anterior; si alguien altera retroactivamente
/// un evento, el chain queda inválido y el client lo detecta al sync.
/// </summary>
public sealed record RulesEvent
{
    /// <summary>
    /// As a record, instances compare by value, so two events with identical fields are equal.
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// Tipos: RULES_PUBLISHED (nueva versión), RULES_REVOKED (anulación de versión),
    /// ALERT_BROADCAST (mensaje del estudio a sus clientes), CHAIN_VERIFIED.
    /// </summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>JSON con el payload del evento (varía por tipo).</summary>
    public string PayloadJson { get; init; } = "{}";

    /// <summary>
    /// Hashed in ISO form, so any change of format or precision breaks verification of existing
    /// events.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Hash SHA-256 del evento previo. Empty string si es el primero.</summary>
    public string PrevHash { get; init; } = string.Empty;

    /// <summary>SHA-256(PrevHash || EventType || PayloadJson || CreatedAt-ISO).</summary>
    public string Hash { get; init; } = string.Empty;
}
