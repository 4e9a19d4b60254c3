using Garbebex.Domain.Entities;

namespace Garbebex.Domain.Services;

/// <summary>
/// Operaciones sobre la entidad Empresa (tenant root).
/// Encapsula auth + invariantes Empresa.Create (validación RUC + RS).
/// </summary>
public interface IEmpresaService
{
    /// <summary>
    /// Crea empresa + setea owner_user_id. Authorization: <paramref name="ownerUserId"/>
    /// consultado vía EmpresaAccessGuard ANTES de invocar.
    /// AC: rucInvalido → HTTP 422; rucDuplicado → HTTP 409; sin auth → HTTP 401;
    /// regimenInvalido → HTTP 422.
    /// </summary>
    Task<Empresa> CreateEmpresaAsync(
        string ruc,
        string razonSocial,
        string? regimenTributario,
        Guid ownerUserId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Actualiza régimen tributario.
    /// Authorization: <paramref name="userId"/> consultado vía EmpresaAccessGuard
    /// ANTES de invocar.
    /// AC: empresa no existe → HTTP 404.
    /// </summary>
    Task<Empresa> SetRegimenAsync(
        Guid empresaId,
        string regimenTributario,
        Guid userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Fija rubro y región de negocio fiscales.
    /// </summary>
    Task<Empresa> SetClasificacionFiscalAsync(
        Guid empresaId,
        string? rubro,
        string? region,
        Guid userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Read directo empresa por id. Authorization previo en EmpresaAccessGuard.
    /// </summary>
    Task<Empresa> GetByIdAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// Lista las empresas de un owner (server-derived ownerUserId).
    /// </summary>
    Task<IReadOnlyList<Empresa>> ListByOwnerAsync(Guid ownerUserId, CancellationToken cancellationToken);

    /// <summary>
    /// Companion lookup por RUC con scope ownerUserId — null si no existe.
    /// </summary>
    Task<Empresa?> GetByRucForOwnerAsync(string ruc, Guid ownerUserId, CancellationToken cancellationToken);
}
