namespace Garbebex.Auth.Rules.Exceptions;

/// <summary>El directorio de reglas no pasó la validación; el set vigente no se reemplaza.</summary>
public sealed class RulesValidationException : Exception
{
    public string Reason { get; }

    public RulesValidationException(string reason) : base($"Reglas inválidas: {reason}") { Reason = reason; }

    public RulesValidationException(string reason, Exception inner) : base($"Reglas inválidas: {reason}", inner) { Reason = reason; }
}
