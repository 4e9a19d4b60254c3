/*
 * Keeps the vault configuration as a single row under SingletonId. UpsertAsync always targets that
 * Id: it inserts the caller's object on first use and afterwards copies its key, seal and recovery
 * fields onto the stored row. GetAsync returns an untracked copy.
 */
using Garbebex.Auth;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

/// <summary>
/// Implementación EF Core de <see cref="IVaultConfigRepository"/> sobre
/// <c>garbebex_core.vault_config</c> (singleton, Id = 00000000-...-0000).
/// </summary>
public sealed class VaultConfigRepository : IVaultConfigRepository
{
    /// <summary>Id fijo del singleton — único row de la tabla.</summary>
    public static readonly Guid SingletonId = Guid.Parse("00000000-0000-0000-0000-000000000000");

    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public VaultConfigRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public Task<VaultConfig?> GetAsync(CancellationToken cancellationToken)
        => _db.VaultConfigs.AsNoTracking()
                           .FirstOrDefaultAsync(c => c.Id == SingletonId, cancellationToken);

    public async Task UpsertAsync(VaultConfig config, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Forzar Id = singleton (defensa: caller no debe pasar otro Id).
        typeof(VaultConfig).GetProperty(nameof(VaultConfig.Id))!.SetValue(config, SingletonId);
        // One timestamp serves as CreatedAt on insert or as UpdatedAt on update.
        var ahora = _time.GetUtcNow();

        var existente = await _db.VaultConfigs
            .FirstOrDefaultAsync(c => c.Id == SingletonId, cancellationToken)
            .ConfigureAwait(false);

        if (existente is null)
        {
            // A CreatedAt already set by the caller is kept on insert.
            if (config.CreatedAt == default)
            {
                typeof(VaultConfig).GetProperty(nameof(VaultConfig.CreatedAt))!.SetValue(config, ahora);
            }
            _db.VaultConfigs.Add(config);
        }
        else
        {
            // On update the stored CreatedAt is left untouched and the incoming one is ignored.
            // Every field listed is overwritten with whatever the caller passes, so a partially
            // filled config replaces the stored values with its empty ones.
            existente.KekSalt                = config.KekSalt;
            existente.HkdfInfo               = config.HkdfInfo;
            existente.TpmSealBlob            = config.TpmSealBlob;
            existente.SealedAt               = config.SealedAt;
            existente.PcrBaselineJson        = config.PcrBaselineJson;
            existente.RecoveryPassphraseHash = config.RecoveryPassphraseHash;
            existente.RecoverySalt           = config.RecoverySalt;
            existente.RecoveryKekBlob        = config.RecoveryKekBlob;
            existente.RecoveryKekIv          = config.RecoveryKekIv;
            existente.RecoveryKekTag         = config.RecoveryKekTag;
            existente.KekVersion             = config.KekVersion;
            existente.UpdatedAt              = ahora;
        }

        // One save covers either the insert or the field updates.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
