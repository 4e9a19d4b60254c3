/*
 * Comparison result, where HayDatos is false when there are no boxes or no expected box matched.
 */
namespace Garbebex.Domain.Preliquidaciones;

public sealed record ComparacionSunat(
    bool HayDatos,
    IReadOnlyList<ComparacionConcepto> Conceptos,
    IReadOnlyList<Observacion> Observaciones);
