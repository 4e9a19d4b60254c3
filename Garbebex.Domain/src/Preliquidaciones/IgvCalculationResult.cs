/*
 * IGV computation output, which carries observations and the rules version used; Fuente defaults
 * to "SIRE" and DesdeFallback defaults to false.
 */
namespace Garbebex.Domain.Preliquidaciones;

public sealed record IgvCalculationResult(
    decimal IgvCompras,
    decimal IgvVentas,
    decimal CreditoFiscal,
    decimal IgvAPagar,
    IReadOnlyList<Observacion> Observaciones,
    string RulesVersionUsed,
    string Fuente = "SIRE",
    bool DesdeFallback = false);
