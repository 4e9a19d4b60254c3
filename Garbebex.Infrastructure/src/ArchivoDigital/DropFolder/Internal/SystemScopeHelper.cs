using System.Runtime.CompilerServices;
using Garbebex.Infrastructure.Persistence;

[assembly: InternalsVisibleTo("Garbebex.Worker")]
[assembly: InternalsVisibleTo("Garbebex.Infrastructure.Tests")]
[assembly: InternalsVisibleTo("Garbebex.Server")]

namespace Garbebex.Infrastructure.ArchivoDigital.DropFolder.Internal;

/// <summary>
/// Helper interno que aplica el user-scope SYSTEM al DbContext del Worker
/// dentro de <c>DropFolderWorker</c>. Los Workers no actúan en nombre de un usuario humano;
/// usamos un user especial reservado para "system actor" — patrón equivalente al
/// ``00000000-0000-0000-0000-000000000001`` de SIRE Import Jobs (spec
/// ``docs/specs/sire-import-jobs.md §23``).
///
/// <para>Public-internal vía <c>InternalsVisibleTo</c> — sólo Worker y los tests del
/// módulo lo consumen.</para>
/// </summary>
internal static class SystemScopeHelper
{
    /// <summary>User-id reservado para Workers (no atribuible a un usuario humano).</summary>
    public static readonly Guid SystemUserId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Aplica el user-scope SYSTEM al DbContext, así las RLS policies permiten que el Worker
    /// inserte facturas para tenants arbitrarios (el Worker descubre el tenant por path).
    /// </summary>
    public static Task ApplyAsync(GarbebexDbContext db, CancellationToken ct)
    {
        // Every Worker write made after this is attributed to SystemUserId, so it must run before
        // the DbContext inserts rows for a tenant found from the folder path. Without it the
        // row-level security policies would apply with no user scope.
        return db.WithUserScopeAsync(SystemUserId, ct);
    }
}
