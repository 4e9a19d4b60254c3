namespace Garbebex.Domain.Services.Rules;

/// <summary>Valor tipado de una regla cargada.</summary>
public sealed class RuleValue
{
    /// <summary>
    /// Only the field that matches Kind holds a value. The others stay at their defaults.
    /// </summary>
    private readonly decimal _decimalValue;
    private readonly string? _stringValue;
    private readonly IReadOnlyList<string>? _stringListValue;

    /// <summary>No instanciar directamente; usar los factory methods.</summary>
    private RuleValue(RuleValueKind kind, decimal decimalValue, string? stringValue, IReadOnlyList<string>? stringListValue)
    {
        Kind = kind;
        _decimalValue = decimalValue;
        _stringValue = stringValue;
        _stringListValue = stringListValue;
    }

    /// <summary>Kind del valor.</summary>
    public RuleValueKind Kind { get; }

    /// <summary>Fabrica un valor numérico.</summary>
    public static RuleValue FromDecimal(decimal value) =>
        new(RuleValueKind.Number, value, null, null);

    /// <summary>Fabrica un valor de texto.</summary>
    public static RuleValue FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The 0 is never read, because AsDecimal checks Kind first.
        return new RuleValue(RuleValueKind.Text, 0, value, null);
    }

    /// <summary>Fabrica un valor lista de strings.</summary>
    public static RuleValue FromStringList(IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // ToList takes a snapshot, so a lazy or later-mutated source cannot change the rule.
        // AsReadOnly stops callers from casting the list back and editing it.
        var list = values.ToList().AsReadOnly();
        return new RuleValue(RuleValueKind.StringList, 0, null, list);
    }

    /// <summary>Valor numérico. Lanza si Kind != Number.</summary>
    public decimal AsDecimal => Kind == RuleValueKind.Number
        ? _decimalValue
        : throw new InvalidOperationException($"La regla es de tipo {Kind}, no numérica.");

    /// <summary>Valor texto. Lanza si Kind != Text.</summary>
    public string AsString => Kind == RuleValueKind.Text
        ? _stringValue!
        : throw new InvalidOperationException($"La regla es de tipo {Kind}, no de texto.");

    /// <summary>Valor listado. Lanza si Kind != StringList.</summary>
    public IReadOnlyList<string> AsStringList => Kind == RuleValueKind.StringList
        ? _stringListValue!
        : throw new InvalidOperationException($"La regla es de tipo {Kind}, no StringList.");
}
