namespace Garbebex.Domain.Entities;

/// <summary>
/// Log inmutable de eventos de preliquidación. Hash-chain SHA-256: cada evento
/// referencia el hash del evento anterior.
/// </summary>
public sealed class PreliquidacionEvent
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    /// <summary>
    /// Null for events not tied to a specific preliquidación.
    /// </summary>
    public Guid? PreliquidacionId { get; init; }

    public string EventType { get; init; } = string.Empty;

    /// <summary>JSON con metadatos del evento.</summary>
    public string Metadata { get; init; } = "{}";

    public DateTimeOffset CreatedAt { get; init; }

    public Guid? CreatedBy { get; init; }

    /// <summary>Hash SHA-256 del evento previo. Empty si es el primero.</summary>
    public byte[] PrevHash { get; init; } = [];

    /// <summary>
    /// Both hashes are init-only, so a stored event cannot be rewritten through this type.
    /// </summary>
    public byte[] CurrHash { get; init; } = [];
}
