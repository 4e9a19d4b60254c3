namespace Garbebex.Domain.Entities;

/// <summary>
/// Registro clave-valor de información del sistema (versionado, configuración,
/// flags). Tabla sencilla con PK única en Key.
/// </summary>
public sealed class SystemInfoEntry
{
    /// <summary>
    /// Init-only because it is the primary key; change Value instead.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; }
}
