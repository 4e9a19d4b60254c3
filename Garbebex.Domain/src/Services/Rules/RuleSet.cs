namespace Garbebex.Domain.Services.Rules;

/// <summary>Paquete de reglas enlazadas. Inmutable una vez cargado.</summary>
public sealed class RuleSet
{
    private readonly Dictionary<string, RuleValue> _rules;

    /// <summary>Crea un RuleSet.</summary>
    public RuleSet(
        int schemaVersion,
        string rulesVersion,
        DateTimeOffset generatedAt,
        IReadOnlyDictionary<string, RuleValue> rules)
    {
        ArgumentNullException.ThrowIfNull(rulesVersion);
        ArgumentNullException.ThrowIfNull(rules);
        SchemaVersion = schemaVersion;
        RulesVersion = rulesVersion;
        GeneratedAt = generatedAt;
        // Copying into a new dictionary means later changes to the caller's dictionary do not
        // reach this set. Ordinal makes lookups case-sensitive and culture-independent, whatever
        // comparer the source used.
        _rules = new Dictionary<string, RuleValue>(rules, StringComparer.Ordinal);
    }

    /// <summary>Schema version.</summary>
    public int SchemaVersion { get; }

    /// <summary>Rules version. Formato YYYY.MM.DD.NN.</summary>
    public string RulesVersion { get; }

    /// <summary>Fecha de generación.</summary>
    public DateTimeOffset GeneratedAt { get; }

    /// <summary>Cantidad de reglas.</summary>
    public int Count => _rules.Count;

    /// <summary>Keys disponibles.</summary>
    public IReadOnlyCollection<string> Keys => _rules.Keys;

    /// <summary>Devuelve el valor de la regla o null si la key no existe.</summary>
    public RuleValue? Get(string ruleKey)
    {
        ArgumentNullException.ThrowIfNull(ruleKey);
        // A missing key returns null rather than throwing, so callers must check for it. A null
        // key throws instead.
        return _rules.TryGetValue(ruleKey, out var v) ? v : null;
    }
}
