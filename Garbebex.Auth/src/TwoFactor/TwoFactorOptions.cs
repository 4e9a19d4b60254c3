using System;

namespace Garbebex.Auth.TwoFactor;

/// <summary>Opciones configurables para el Two-Factor v2.0 del backend Garbebex 1.0.
/// Sección "TwoFactor" en appsettings.</summary>
public sealed class TwoFactorOptions
{
    public const string SectionName = "TwoFactor";

    /// <summary>Tope de devices registrados simultáneamente por usuario. Default = 5.</summary>
    public int MaxDevicesPerUser { get; set; } = 5;

    /// <summary>Tiempo de vida de un challenge antes de expirar (estado EXPIRED en DB).</summary>
    public TimeSpan ChallengeTtl { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Tolerancia de drift entre reloj del servidor y del celular para verificar signing_timestamp.</summary>
    public TimeSpan TimestampSkew { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Cleanup: antigüedad mínima de los registros a limpiar e intervalo entre pasadas.</summary>
    public TimeSpan CleanupOlderThan { get; set; } = TimeSpan.FromDays(1);
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(1);
}
