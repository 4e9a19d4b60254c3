/*
 * Same shape as RceImportLog: line counts and a SHA-256 digest for one import run tied to
 * SireJobId, all init-only so each entry is set once.
 */
namespace Garbebex.Domain.Entities;

public sealed class RvieImportLog
{
    public Guid Id { get; init; }

    public Guid EmpresaId { get; init; }

    public Guid SireJobId { get; init; }

    public string PerTributario { get; init; } = string.Empty;

    public int TotalLines { get; init; }

    public int ParsedOk { get; init; }

    public int ParseErrors { get; init; }

    public byte[] RawSha256 { get; init; } = [];

    public DateTimeOffset ImportedAt { get; init; }

    public Guid? ImportedBy { get; init; }
}
