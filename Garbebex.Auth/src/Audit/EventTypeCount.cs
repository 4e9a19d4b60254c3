namespace Garbebex.Auth.Audit;

/// <summary>
/// Registro mínimo de conteo de eventos por tipo.
/// </summary>
public sealed record EventTypeCount(string EventType, long Count);
