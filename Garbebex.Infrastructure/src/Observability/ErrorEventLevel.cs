namespace Garbebex.Infrastructure.Observability;

/// <summary>
/// Nivel de severidad para eventos de error.
/// Mapeo directo a la convención de Serilog Levels. Persistiremos como string.
/// </summary>
public enum ErrorEventLevel
{
    /// <summary>
    /// Values are persisted as strings, so renaming a member changes the stored data.
    /// </summary>
    Warning,
    Error,
    Fatal,
}
