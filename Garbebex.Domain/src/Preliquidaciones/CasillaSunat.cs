/*
 * Immutable record pairing a Seccion and Casilla with three decimal amounts: Registro, Propuesta
 * and Declarado.
 */
namespace Garbebex.Domain.Preliquidaciones;

public sealed record CasillaSunat(
    string Seccion,
    string Casilla,
    decimal Registro,
    decimal Propuesta,
    decimal Declarado);
