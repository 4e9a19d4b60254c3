/*
 * Tracks one process keyed by NumTicket; status, report and failure fields are settable so the job
 * can be updated as it progresses, while its identifying fields stay init-only.
 */
namespace Garbebex.Domain.Entities;

public sealed class SireJob
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public string NumTicket { get; init; } = string.Empty;

    public string CodLibro { get; init; } = string.Empty;

    public string PerTributario { get; init; } = string.Empty;

    public string CodProceso { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "01" when a job is created without a status.
    /// </summary>
    public string CodEstadoProceso { get; set; } = "01";

    public string? DesEstadoProceso { get; set; }

    public string? NomArchivoReporte { get; set; }

    public string? CodTipoArchivoReporte { get; set; }

    public int FailCount { get; set; }

    public string? LastFailReason { get; set; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; set; }
}
