/*
 * Result of a chain check: validity, number of events checked, and the breaking event's Id when
 * there is one.
 */
namespace Garbebex.Domain.Preliquidaciones;

public sealed record CadenaVerificacion(
    bool Valido,
    int EventosVerificados,
    Guid? RotoEnEventoId);
