namespace Garbebex.Domain.Entities;

/// <summary>
/// Tipos de evento del log de preliquidación: <see cref="Calculada"/>,
/// <see cref="Recalculada"/> (force=true), <see cref="Invalidada"/> (nuevo comprobante cambia inputs).
/// Mirror del enum SQL <c>preliquidacion_event_type</c>.
/// </summary>
public enum PreliquidacionEventType
{
    /// <summary>
    /// Names mirror the SQL enum, so renaming one breaks the stored log.
    /// </summary>
    Calculada,
    Recalculada,
    Invalidada
}
