namespace Garbebex.Infrastructure.Registry;

/// <summary>
/// Excepción tipada del cliente HTTP: encapsula errores no triviales (4xx que no se reintentan,
/// cuerpos no parseables) sin propagar el ruido crudo de <see cref="HttpClient"/> al caller.
/// El caller filtra por <c>HttpRequestException</c> / <c>TaskCanceledException</c> y trata la
/// ausencia del Registry como "ignora y sigue" (regla 6.4, sprint 7.15.5.B.2).
/// </summary>
public sealed class RegistryHttpException : Exception
{
    /// <summary>
    /// This exception is raised by RegistryHttpClient both for non-success responses and after
    /// register runs out of attempts.
    /// </summary>
    public RegistryHttpException(string message) : base(message) { }

    /// <summary>
    /// Used when register gives up, wrapping the last attempt's failure, which may be null if no
    /// attempt failed.
    /// </summary>
    public RegistryHttpException(string message, Exception inner) : base(message, inner) { }
}
