namespace Garbebex.Domain.Entities;

/// <summary>
/// Empresa fiscalizable (RUC). En F1 es un registro plano sin firma criptografica;
/// la integridad transversal se introducira cuando exista la integracion SUNAT.
/// </summary>
public sealed class Empresa
{
    public Guid Id { get; init; }
    public Guid OwnerUserId { get; init; }
    /// <summary>
    /// The RUC and owner are fixed at creation, while the business name and tax settings stay
    /// editable. UpdatedAt stays null until the first edit.
    /// </summary>
    public string Ruc { get; init; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;

    /// <summary>Coeficiente pre-calculado para Renta MYPE reinvertida (alinea con Garbebex.Norm.Models.Proyeccion).</summary>
    public decimal? CoeficienteRenta { get; set; }

    /// <summary>Codigo del regimen tributario en vigor: NRUS | RER | RG.</summary>
    public string? RegimenTributario { get; set; }

    /// <summary>MYPE | PYME | TP (ver CatalogoConsultivo).</summary>
    public string? Rubro { get; set; }

    /// <summary>Lima | Arequipa | LaLibertad | Cusco | Junin | Cajamarca | Piura | Huanuco | Huancavelica.</summary>
    public string? RegionTributaria { get; set; }

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
