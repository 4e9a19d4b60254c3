/*
 * Stores per-empresa credential rows, treating a row with a null DeletedAt as the empresa's active
 * credential and finding it with FirstOrDefault. Replacing or removing a credential stamps
 * DeletedAt instead of deleting the row. Plain reads go through LINQ, while the vault read goes
 * through a database function. Write methods load the active row tracked, edit it and save once,
 * with timestamps from the injected TimeProvider.
 */
using Garbebex.Auth;
using Garbebex.Auth.Vault.Exceptions;
using Garbebex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Persistence.Repositories;

public sealed class SolCredentialRepository : ISolCredentialRepository
{
    private readonly GarbebexDbContext _db;
    private readonly TimeProvider _time;

    public SolCredentialRepository(GarbebexDbContext db, TimeProvider time)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    public Task<SolCredential?> GetActiveByEmpresaIdAsync(Guid empresaId, CancellationToken cancellationToken)
        => _db.SolCredentials.AsNoTracking()
               .FirstOrDefaultAsync(c => c.EmpresaId == empresaId && c.DeletedAt == null, cancellationToken);

    public async Task<SolCredential?> GetActiveByEmpresaIdForVaultUseAsync(Guid empresaId, CancellationToken cancellationToken)
    {
        // The query calls the database function get_active_sol_credential_for_use.
        // FromSqlInterpolated sends empresaId as a parameter rather than splicing it into the
        // text. Rows are materialized with ToListAsync, and the first one is returned, or null
        // when the function yields none.
        var resultado = await _db.SolCredentials
            .FromSqlInterpolated($"SELECT * FROM garbebex_core.get_active_sol_credential_for_use({empresaId})")
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return resultado.Count > 0 ? resultado[0] : null;
    }

    public async Task<SolCredential> UpsertAsync(SolCredential credential, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);

        // One timestamp serves as the old row's DeletedAt and, when unset, as the new row's
        // CreatedAt, so the two match exactly.
        var ahora = _time.GetUtcNow();

        // Soft-delete de la fila activa anterior, si existe.
        var anterior = await _db.SolCredentials
            .FirstOrDefaultAsync(c => c.EmpresaId == credential.EmpresaId && c.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
        if (anterior is not null)
        {
            anterior.DeletedAt = ahora;
        }

        if (credential.Id == Guid.Empty)
        {
            typeof(SolCredential).GetProperty(nameof(SolCredential.Id))!.SetValue(credential, Guid.NewGuid());
        }
        if (credential.CreatedAt == default)
        {
            typeof(SolCredential).GetProperty(nameof(SolCredential.CreatedAt))!.SetValue(credential, ahora);
        }

        // The soft-delete above and this insert go out in the same SaveChangesAsync call, which EF
        // Core wraps in one transaction by default. A failed save therefore leaves the previous
        // row active.
        _db.SolCredentials.Add(credential);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return credential;
    }

    public async Task SoftDeleteAsync(Guid empresaId, CancellationToken cancellationToken)
    {
        var fila = await _db.SolCredentials
            .FirstOrDefaultAsync(c => c.EmpresaId == empresaId && c.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
        // With no active row there is nothing to delete, and the call returns quietly rather than
        // throwing, unlike UpdateApiCredentialsAsync.
        if (fila is null) return;

        fila.DeletedAt = _time.GetUtcNow();
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateApiCredentialsAsync(Guid empresaId, Guid clientId,
        byte[] clientSecretCifrado, byte[] clientSecretIv, byte[] clientSecretAuthTag,
        DateTimeOffset clienteApiGeneradoEn, CancellationToken cancellationToken)
    {
        // Null arrays are rejected before any database round trip.
        ArgumentNullException.ThrowIfNull(clientSecretCifrado);
        ArgumentNullException.ThrowIfNull(clientSecretIv);
        ArgumentNullException.ThrowIfNull(clientSecretAuthTag);

        var fila = await _db.SolCredentials
            .FirstOrDefaultAsync(c => c.EmpresaId == empresaId && c.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new SolCredentialNotFoundException(empresaId);
        // Only the API client fields and UpdatedAt change. The row is edited in place, so, unlike
        // UpsertAsync, no new row is created and DeletedAt stays null.
        fila.ClientId = clientId;
        fila.ClientSecretCifrado = clientSecretCifrado;
        fila.ClientSecretIv = clientSecretIv;
        fila.ClientSecretAuthTag = clientSecretAuthTag;
        fila.ClienteApiGeneradoEn = clienteApiGeneradoEn;
        fila.UpdatedAt = _time.GetUtcNow();

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
