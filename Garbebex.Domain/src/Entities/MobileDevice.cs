namespace Garbebex.Domain.Entities;

/// <summary>
/// Dispositivo móvil/tablet pareado. La identidad la da la clave pública X25519
/// registrada en el pairing (para unlock remoto compute-derived sobre WS relay).
/// </summary>
public sealed class MobileDevice
{
    public Guid Id { get; init; }

    /// <summary>
    /// Devices belong to a user, not to an empresa.
    /// </summary>
    public Guid UserId { get; init; }

    /// <summary>Clave pública X25519 (32 bytes). Firma challenges de unlock remoto.</summary>
    public string PublicKey { get; set; } = string.Empty;

    /// <summary>FCM/APNs token para notificaciones de aprobación de unlock y SUNAT.</summary>
    public string? PushToken { get; set; }

    /// <summary>"android" / "ios" / "desktop" / "w11-tablet".</summary>
    public string Platform { get; set; } = string.Empty;

    /// <summary>Label amigable que el user le pone al aparear.</summary>
    public string DeviceName { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Null until the device is first seen after pairing.
    /// </summary>
    public DateTimeOffset? LastActiveAt { get; set; }
}
