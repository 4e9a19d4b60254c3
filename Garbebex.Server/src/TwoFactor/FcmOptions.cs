namespace Garbebex.Auth.TwoFactor.Fcm;

/// <summary>
/// Sección <c>Fcm</c>: destino de los push 2FA (API HTTP v1 de Firebase Cloud Messaging).
/// </summary>
public sealed class FcmOptions
{
    public const string SectionName = "Fcm";

    /// <summary>Base de la API; los envíos van a <c>{BaseUrl}/v1/projects/{ProjectId}/messages:send</c>.</summary>
    public string BaseUrl { get; set; } = "https://fcm.googleapis.com";

    /// <summary>Proyecto Firebase. Vacío = push no configurado (el canal WebSocket sigue funcionando).</summary>
    public string ProjectId { get; set; } = string.Empty;

    /// <summary>Bearer OAuth2 del service account con scope firebase.messaging.</summary>
    public string? AccessToken { get; set; }
}
