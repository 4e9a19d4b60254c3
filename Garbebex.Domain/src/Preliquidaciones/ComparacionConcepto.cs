/*
 * One F621 box row, where DifCalcPropuesta is Calculado minus Propuesta and DifPropuestaDeclarado
 * is Propuesta minus Declarado.
 */
namespace Garbebex.Domain.Preliquidaciones;

public sealed record ComparacionConcepto(
    string Concepto, string Casilla, decimal Calculado, decimal Propuesta, decimal Declarado,
    decimal DifCalcPropuesta, decimal DifPropuestaDeclarado);
