namespace Garbebex.Desktop.Services;

/// <summary>
/// Evento del stream SSE SIRE de una empresa (p. ej. <c>JOB_STATE_CHANGED</c> con los estados
/// origen y destino del job).
/// </summary>
public sealed record SireEvent(string Event, string JobId, string? From, string? To, string? Libro, string? Periodo);
