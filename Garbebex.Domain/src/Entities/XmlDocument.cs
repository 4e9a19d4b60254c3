namespace Garbebex.Domain.Entities;

public sealed class XmlDocument
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public Guid? CceJobId { get; init; }

    /// <summary>True = viene con su CDR firmado de SUNAT (morfología M1 del flujo SUNAT).</summary>
    public bool HasCdr { get; init; }

    /// <summary>Origen del documento: "CCE" (descargado del portal) o "SIRE" (linkeado del padrón RCE/RVIE).</summary>
    public string Fuente { get; init; } = "CCE";

    public string TipoComprobante { get; init; } = string.Empty;

    public string Serie { get; init; } = string.Empty;

    /// <summary>
    /// Numero is an int, so correlativos with leading zeros are stored without them.
    /// </summary>
    public int Numero { get; init; }

    public DateOnly FechaEmision { get; init; }

    public string RucEmisor { get; init; } = string.Empty;

    public string? RazonSocialEmisor { get; init; }

    public string? RucReceptor { get; init; }

    public string? DocumentoReceptor { get; init; }

    /// <summary>
    /// Defaults to PEN when no currency is given.
    /// </summary>
    public string Moneda { get; init; } = "PEN";

    /// <summary>
    /// Non-nullable, unlike the register amounts; an absent total reads as zero.
    /// </summary>
    public decimal MontoTotal { get; init; }

    /// <summary>SHA-256 del payload del XML. Unicidad funcional: (empresa, emisor, tipo, serie, correlativo).</summary>
    public byte[] Sha256Payload { get; init; } = [];

    /// <summary>Payload XML completo (sin BLOB: se lee bajo demanda del filesystem).</summary>
    public string? PayloadText { get; init; }

    /// <summary>Path relativo del payload dentro de XmlRoots (no portable cross-machine).</summary>
    public string FilesystemPath { get; init; } = string.Empty;

    /// <summary>
    /// Certificate fields are nullable for documents whose signing certificate was not read.
    /// </summary>
    public string? CertSerial { get; init; }

    public string? CertIssuer { get; init; }

    public DateTimeOffset? CertNotAfter { get; init; }

    /// <summary>Estado verific. firma: VALID | EXPIRED | REVOKED | MISMATCH | UNKNOWN.</summary>
    public string SignatureStatus { get; init; } = "VALID";

    /// <summary>
    /// Every field is init-only, so a document row does not change once ingested.
    /// </summary>
    public DateTimeOffset IngestedAt { get; init; }

    public Guid? IngestedBy { get; init; }
}
