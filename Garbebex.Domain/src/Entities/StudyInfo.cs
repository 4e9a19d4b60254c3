namespace Garbebex.Domain.Entities;

/// <summary>
/// Datos del estudio contable individual (Fase 6 — v2 multi-usuario). Escritura
/// reservada a SuperAdmin; lectura abierta a todos los autenticados.
/// </summary>
/// <remarks>Singleton lógico — una sola fila con Id=1.</remarks>
public sealed class StudyInfo
{
    /// <summary>
    /// Defaults to 1 and is init-only, so a new instance always targets the single row.
    /// </summary>
    public int Id { get; init; } = 1;

    public string Nombre { get; set; } = string.Empty;

    public string? RucPrincipal { get; set; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; set; }
}
