namespace Garbebex.Domain.Entities;

/// <summary>
/// Trabajo durable de descarga del CCE SIRE. Sobrevive reinicios del worker:
/// el estado queda persistido en BD y el worker reanuda desde <c>LastPageCompleted</c>.
/// Cierra M3.0.3.
/// </summary>
public sealed class CceJob
{
    public Guid Id { get; init; }
    public Guid EmpresaId { get; init; }
    public DateOnly PeriodoInicio { get; init; }
    public DateOnly PeriodoFin { get; init; }

    /// <summary>QUEUED | RUNNING | PAUSED | DONE | FAILED | CANCELED</summary>
    public string Estado { get; set; } = "QUEUED";

    /// <summary>
    /// Persisted resume point. If it advanced before a page's receipts were stored, a restart would
    /// skip that page.
    /// </summary>
    public int LastPageCompleted { get; set; }
    public int? TotalPagesEstimated { get; set; }
    public int ComprobantesDescargados { get; set; }
    public int FailCount { get; set; }
    public string? LastError { get; set; }

    // --- Captura del CCE (M3.0.3): token + cookies frescos del login ---
    public string? CceSessionToken { get; set; }
    /// <summary>
    /// The session token, expiry, audience and F5 cookies come from one fresh login. Replacing only
    /// some of them would mix two sessions.
    /// </summary>
    public DateTimeOffset? CceSessionExpiresAt { get; set; }
    public string? CceSessionAudience { get; set; }
    public string? CceF5Cookies { get; set; }
    public string? CceTicketId { get; set; }
    public DateTimeOffset? CceTicketEmailReceivedAt { get; set; }

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? CreatedBy { get; init; }

    public DateTimeOffset? XmlIngestedAt { get; set; }
    /// <summary>
    /// Defaults to true, so a new job counts as awaiting XML ingestion until it is processed and
    /// XmlIngestedAt is set.
    /// </summary>
    public bool XmlIngestPending { get; set; } = true;
}
