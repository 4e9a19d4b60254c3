namespace Garbebex.Domain.Services;

/// <summary>
/// Snapshot de health del módulo Reglas, expresado con cuatro flags independientes.
/// </summary>
public readonly record struct RulesHealthSample(
    bool IgvRateValid,
    bool RetentionRatesValid,
    bool DocumentTypesValid,
    bool RulesLoaded)
{
    /// <summary>
    /// Verdadero cuando las reglas están cargadas y todas las validaciones pasan.
    /// </summary>
    public bool AllValid => RulesLoaded && IgvRateValid && RetentionRatesValid && DocumentTypesValid;
}
