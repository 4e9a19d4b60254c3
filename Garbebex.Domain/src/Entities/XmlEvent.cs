namespace Garbebex.Domain.Entities;

/// <summary>
/// Log inmutable de ingestión/verificación de XMLs CCE. Hash-chain SHA-256: cada
/// evento referencia el hash del evento anterior — alterar uno invalida toda la cadena.
/// </summary>
/// <remarks>
/// Patrón replicado de CC-04 (SolEvent). Aditivo, no destructivo. Cualquier fix de
/// hash-chain se hace insertando un evento "CHAIN_REPAIR" que explica la causa.
/// </remarks>
public sealed class XmlEvent
{
    /// <summary>
    /// Id is part of the hashed input here, unlike SolEvent, so it must be assigned before the hash
    /// is computed.
    /// </summary>
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    /// <summary>null para eventos sin documento asociado (ej. CHAIN_VERIFIED de la cadena).</summary>
    public Guid? XmlDocumentId { get; init; }

    /// <summary>XML_INGESTED / XML_REJECTED / XML_SIGNED_VERIFIED / XML_DUPLICATE / CHAIN_* / ETC.</summary>
    public string EventType { get; init; } = string.Empty;

    /// <summary>JSON con metadatos del evento (sin secretos en claro).</summary>
    public string Metadata { get; init; } = "{}";

    /// <summary>
    /// Hashed as ISO text; changing format or precision breaks verification.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Not part of the hash input, so it is not covered by the chain.
    /// </summary>
    public Guid? CreatedBy { get; init; }

    /// <summary>Hash SHA-256 del evento previo. Empty si es el primero de la vida de la tabla.</summary>
    public byte[] PrevHash { get; init; } = [];

    /// <summary>SHA-256(PrevHash || Id || EmpresaId || XmlDocumentId || EventType || Metadata || CreatedAt-ISO).</summary>
    public byte[] CurrHash { get; init; } = [];
}
