namespace Garbebex.Infrastructure.Preliquidaciones;

/// <summary>
/// Tipos de evento de una preliquidación.
/// </summary>
public static class PreliquidacionEventTypes
{
    /// <summary>
    /// These stored strings are compared exactly, so the casing must stay uppercase.
    /// </summary>
    public const string Calculada = "CALCULADA";
    public const string Recalculada = "RECALCULADA";
    public const string Invalidada = "INVALIDADA";
}
