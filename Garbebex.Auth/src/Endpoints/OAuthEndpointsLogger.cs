namespace Garbebex.Auth.Endpoints;

/// <summary>Clase vacia usada como categoria de logging de los endpoints OAuth.</summary>
public sealed class OAuthEndpointsLogger
{
}
