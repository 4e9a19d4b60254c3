/*
 * Creates tenant companies and updates their tax regime, line of business and region, always
 * validating and normalizing input before any database work so bad values throw before anything is
 * written. Each method that touches the database first calls WithUserScopeAsync on the shared
 * context with the acting user, then reads or writes. Creation follows a fixed order: save the
 * company through the repository, insert the owner's OWNER access row with raw SQL that skips an
 * existing row, append an EMPRESA_CREATED audit event, then log. The update methods load the
 * company by id, return null when it is not found, and otherwise assign the fields and save.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Garbebex.Auth;
using Garbebex.Auth.Audit;
using Garbebex.Auth.Audit.HashChain;
using Garbebex.Domain.Entities;
using Garbebex.Domain.Services;
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.Empresas;

/// <summary>
/// Implementación del onboarding de empresas (tenants). Crea la empresa y deja
/// listo el RLS GUC via <see cref="GarbebexDbContext.WithUserScopeAsync"/>.
/// </summary>
public sealed class EmpresaService : IEmpresaService
{
    private readonly IEmpresaRepository _empresaRepo;
    private readonly GarbebexDbContext _db;
    private readonly ISolAuditLog _solAudit;
    /// <summary>
    /// Source of the single timestamp taken per creation, used instead of reading the system clock
    /// directly.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<EmpresaService> _logger;

    /// <summary>
    /// Constructor de <see cref="EmpresaService"/>.
    /// </summary>
    public EmpresaService(
        IEmpresaRepository empresaRepo,
        GarbebexDbContext db,
        ISolAuditLog solAudit,
        TimeProvider time,
        ILogger<EmpresaService> logger)
    {
        _empresaRepo = empresaRepo;
        _db = db;
        _solAudit = solAudit;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<Empresa> CreateEmpresaAsync(
        string ruc,
        string razonSocial,
        string? regimenTributario,
        Guid ownerUserId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ruc);
        ArgumentNullException.ThrowIfNull(razonSocial);

        // Only ASCII digits pass, exactly eleven with no separators, so "2012345678" (ten digits)
        // or "20-123456789" throws before the scope is set or anything is saved.
        if (!Regex.IsMatch(ruc, "^[0-9]{11}$"))
        {
            throw new ArgumentException("RUC debe tener exactamente 11 dígitos.", nameof(ruc));
        }

        // Normalized before any database call, so an invalid regime throws with nothing persisted,
        // and a blank one becomes null.
        var regimen = NormalizeRegimen(regimenTributario);

        // The scope is set before both the repository insert and the raw SQL, so both run under
        // the owner's user scope.
        await _db.WithUserScopeAsync(ownerUserId, cancellationToken).ConfigureAwait(false);

        // One value feeds CreatedAt and both valid_from and created_at of the access row, so all
        // three match exactly.
        var now = _time.GetUtcNow();
        var empresa = new Empresa
        {
            Id = Guid.NewGuid(),
            Ruc = ruc,
            RazonSocial = razonSocial,
            RegimenTributario = regimen,
            OwnerUserId = ownerUserId,
            CreatedAt = now,
        };

        // The company row is saved first because the access insert below refers to empresa.Id.
        await _empresaRepo.CreateAsync(empresa, cancellationToken).ConfigureAwait(false);

        // Conceder acceso OWNER al creador en user_empresa_access (bootstrap-safe: si ya existe fila, no duplicar)
        await _db.Database.ExecuteSqlRawAsync(
            "INSERT INTO garbebex_core.user_empresa_access (user_id, empresa_id, role, valid_from, created_at) VALUES ({0}, {1}, 'OWNER', {2}, {2}) ON CONFLICT (user_id, empresa_id) DO NOTHING",
            ownerUserId,
            empresa.Id,
            now).ConfigureAwait(false);

        // The audit payload carries only the id and RUC; the razón social and regime are not
        // included.
        var payload = JsonSerializer.Serialize(new { empresa.Id, empresa.Ruc });
        await _solAudit.AppendAsync(new SolEvent
        {
            EventType = "EMPRESA_CREATED",
            EmpresaId = empresa.Id,
            UserId = ownerUserId,
            PayloadJson = payload,
        }, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Empresa creada. id={EmpresaId} ruc={Ruc} owner={OwnerUserId}",
            empresa.Id, empresa.Ruc, ownerUserId);

        return empresa;
    }

    /// <inheritdoc/>
    public async Task<Empresa?> SetRegimenAsync(
        Guid empresaId,
        string? regimenTributario,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // An invalid regime throws before the lookup; null or whitespace clears the stored regime
        // to null.
        var regimen = NormalizeRegimen(regimenTributario);

        await _db.WithUserScopeAsync(userId, cancellationToken).ConfigureAwait(false);

        // Yields null when no row with this id is found under the user's scope, which the caller
        // receives as not found.
        var empresa = await _db.Empresas.SingleOrDefaultAsync(e => e.Id == empresaId, cancellationToken)
            .ConfigureAwait(false);

        if (empresa is null)
        {
            return null;
        }

        empresa.RegimenTributario = regimen;
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // A null regime is logged as GENERAL, but the stored value stays null.
        _logger.LogInformation(
            "Empresa régimen actualizado. id={EmpresaId} regimen={Regimen} user={UserId}",
            empresaId, regimen ?? "GENERAL", userId);

        return empresa;
    }

    /// <summary>
    /// Normaliza el régimen tributario a valores canónicos o lanza <see cref="ArgumentException"/> si es inválido.
    /// </summary>
    private static string? NormalizeRegimen(string? raw)
    {
        // Blank input means "not set" rather than an error, which lets callers clear the field.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // For example " rmt " becomes "RMT" and then matches the allowed list.
        var normalized = raw.Trim().ToUpperInvariant();
        var valid = normalized is "NRUS" or "RER" or "RMT" or "GENERAL";

        if (!valid)
        {
            // The message quotes the raw input as received, not the trimmed uppercase form.
            throw new ArgumentException($"Régimen tributario inválido: '{raw}'. Válidos: NRUS, RER, RMT, GENERAL.", nameof(raw));
        }

        return normalized;
    }

    /// <inheritdoc/>
    public async Task<Empresa?> SetClasificacionFiscalAsync(
        Guid empresaId,
        string? rubro,
        string? region,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Both values are checked before touching the database; if either is invalid, neither
        // field changes.
        var rubroNorm = NormalizeRubro(rubro);
        var regionNorm = NormalizeRegion(region);

        await _db.WithUserScopeAsync(userId, cancellationToken).ConfigureAwait(false);

        var empresa = await _db.Empresas.SingleOrDefaultAsync(e => e.Id == empresaId, cancellationToken)
            .ConfigureAwait(false);

        if (empresa is null)
        {
            return null;
        }

        // Both fields are always overwritten together, so passing null for one clears it even when
        // only the other is meant to change.
        empresa.Rubro = rubroNorm;
        empresa.RegionTributaria = regionNorm;
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Empresa clasificación fiscal actualizada. id={EmpresaId} rubro={Rubro} region={Region} user={UserId}",
            empresaId, rubroNorm ?? "(null)", regionNorm ?? "GENERAL", userId);

        return empresa;
    }

    /// <summary>Normaliza el rubro a uppercase canónico o lanza.</summary>
    private static string? NormalizeRubro(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = raw.Trim().ToUpperInvariant();
        // Seven values are accepted; for example "hotel" becomes "HOTEL".
        var valid = normalized is "RESTAURANTE" or "MANUFACTURA" or "HOTEL" or "COMERCIO" or "SERVICIOS" or "AGRO" or "OTRO";
        if (!valid)
            throw new ArgumentException($"Rubro inválido: '{raw}'. Válidos: RESTAURANTE, HOTEL, COMERCIO, SERVICIOS, MANUFACTURA, AGRO, OTRO.", nameof(raw));
        return normalized;
    }

    /// <summary>Normaliza la región a uppercase canónico o lanza.</summary>
    private static string? NormalizeRegion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // For example "amazonia " becomes "AMAZONIA"; a null region is later logged as GENERAL.
        var normalized = raw.Trim().ToUpperInvariant();
        var valid = normalized is "GENERAL" or "AMAZONIA" or "LORETO";
        if (!valid)
            throw new ArgumentException($"Región tributaria inválida: '{raw}'. Válidas: GENERAL, AMAZONIA, LORETO.", nameof(raw));
        return normalized;
    }

    /// <inheritdoc/>
    public async Task<Empresa?> GetByIdAsync(Guid id, CancellationToken cancellationToken)
        => await _empresaRepo.GetByIdAsync(id, cancellationToken);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<Empresa>> ListByOwnerAsync(Guid ownerUserId, CancellationToken cancellationToken)
        => await _empresaRepo.ListByOwnerAsync(ownerUserId, cancellationToken);

    /// <inheritdoc/>
    public async Task<Empresa?> GetByRucForOwnerAsync(string ruc, Guid ownerUserId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ruc);
        // The scope is set before the RUC lookup, so the lookup runs under the owner's scope.
        await _db.WithUserScopeAsync(ownerUserId, cancellationToken).ConfigureAwait(false);
        var emp = await _empresaRepo.GetByRucAsync(ruc, cancellationToken).ConfigureAwait(false);
        // A company found by RUC but owned by another user is returned as null, the same as when
        // no company matches.
        return emp is not null && emp.OwnerUserId == ownerUserId ? emp : null;
    }
}
