/*
 * Checks that seeing an empresa depends on the user scope of the app-role context. An accountant
 * granted one owner's empresa finds it by id and in a plain query, but cannot see another owner's
 * empresa. A context with no scope sees no empresas at all.
 */
using Garbebex.Domain;
using Garbebex.Infrastructure.Persistence.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Tests.Database;

[Collection("db")]
public class RlsTests
{
    [Fact]
    public async Task Scoped_user_does_not_see_another_owners_empresa()
    {
        var ownerA = await DbFixture.NewUserAsync(UserRole.OWNER);
        var ownerB = await DbFixture.NewUserAsync(UserRole.OWNER);
        var accountant = await DbFixture.NewUserAsync(UserRole.ACCOUNTANT);
        var mine = await DbFixture.NewEmpresaAsync(ownerA);
        var other = await DbFixture.NewEmpresaAsync(ownerB);
        // The grant is written under ownerA's scope, in a context disposed before the accountant's
        // context opens.
        await using (var db = await DbFixture.AppAsync(ownerA))
            await new UserEmpresaAccessRepository(db, TimeProvider.System).GrantAsync(accountant, mine, UserRole.ACCOUNTANT, DateTimeOffset.UtcNow.AddMinutes(-1), null, default);

        await using var scoped = await DbFixture.AppAsync(accountant);
        var empresas = new EmpresaRepository(scoped, TimeProvider.System);
        Assert.NotNull(await empresas.GetByIdAsync(mine, default));
        Assert.Null(await empresas.GetByIdAsync(other, default));
        // A raw query on the DbSet, with no repository in between, also returns only the granted
        // empresa. Empresas created by other tests in the shared database stay hidden as well.
        Assert.Equal([mine], await scoped.Empresas.Select(e => e.Id).ToListAsync());

        await using var unscoped = await DbFixture.AppAsync(null);
        Assert.Empty(await unscoped.Empresas.ToListAsync());
    }
}
