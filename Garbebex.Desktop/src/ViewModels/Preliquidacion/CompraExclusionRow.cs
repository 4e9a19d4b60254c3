using CommunityToolkit.Mvvm.ComponentModel;

namespace Garbebex.Desktop.ViewModels.Preliquidacion;

/// <summary>
/// Fila del grid de compras activas: Número + RUC + IGV + estado (incluida / excluida de la base imponible).
/// <para>
/// <see cref="Cambio"/> = la fila difiere de su valor original.
/// </para>
/// </summary>
public sealed partial class CompraExclusionRow : ObservableObject
{
    public Guid Id { get; init; }
    public string? Numero { get; init; }
    public string? RucEmisor { get; init; }
    public string? RazonSocialEmisor { get; init; }
    public decimal? Igv { get; init; }

    /// <summary>
    /// Setting this raises PropertyChanged only for Excluido. Cambio is recomputed when read,
    /// against ExcluidoOriginal, which is fixed at load.
    /// </summary>
    [ObservableProperty]
    private bool _excluido;

    /// <summary>Valor de <see cref="Excluido"/> con el que se cargó la fila.</summary>
    public bool ExcluidoOriginal { get; init; }

    /// <summary>True si el tilde actual difiere de <see cref="ExcluidoOriginal"/>.</summary>
    public bool Cambio => Excluido != ExcluidoOriginal;
}
