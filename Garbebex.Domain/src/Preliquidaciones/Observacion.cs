/*
 * Coded finding, whose Severidad is "INFO" or "WARNING" when CasillasComparador creates it.
 */
namespace Garbebex.Domain.Preliquidaciones;

public sealed record Observacion(string Codigo, string Descripcion, string Severidad);
