namespace Garbebex.Domain.Entities;

/// <summary>
/// Entrada en la hash chain anti-tamper del fiscal para sus propias acciones.
/// <para>
/// Distinta de <c>auth_events</c>: esa cadena registra eventos de AUTENTICACION
/// (login, logout, password change). Esta cadena registra acciones del DOMINIO
/// fiscalizador (creacion / cierre de fiscalizacion, acciones de compliance,
/// gestion de perfil).
/// </para>
/// <para>
/// Cada fila guarda <c>Hash = sha256(prev_hash || accion || detalle_json || ocurrido_en || perfil_id)</c>,
/// con <c>prev_hash</c> = Hash del entry inmediato anterior. <c>prev_hash</c> crudo aqui se guarda
/// como string hex directo (NO bytea) por simplicidad — coincide con el formato
/// del <c>ChainHashCalculator</c> existente que ya devuelve string hex.
/// </para>
/// </summary>
public sealed record FiscalizacionLogEntry
{
    public long Id { get; init; }
    /// <summary>
    /// PerfilId is part of the hashed input even when null. Its string form must be serialized the
    /// same way when writing and when verifying.
    /// </summary>
    public Guid? PerfilId { get; init; }
    public Guid? EmpresaId { get; init; }
    public string Accion { get; init; } = string.Empty;
    /// <summary>JSON canonicalizado (orden alfabetico) para que el hash sea determinista.</summary>
    public string DetalleJson { get; init; } = "{}";
    public string? IpOrigen { get; init; }
    /// <summary>
    /// OcurridoEn feeds the hash, so its text format must stay stable. A change in precision or
    /// offset would break verification of existing rows.
    /// </summary>
    public DateTimeOffset OcurridoEn { get; init; }
    /// <summary>Hex-encoded sha256 del entry inmediato anterior. Vacio en el primero de la cadena.</summary>
    public string HashAnterior { get; init; } = string.Empty;
    /// <summary>Hex-encoded sha256 propio: H(prev_hash || Accion || DetalleJson || OcurridoEn || PerfilId).</summary>
    public string HashPropio { get; init; } = string.Empty;
}
