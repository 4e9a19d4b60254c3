/*
 * Confirms, connected as the migrator, that the fixture's startup left the database fully
 * migrated: nothing is pending, every known migration is applied in the same order, and the model
 * matches the latest snapshot.
 */
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Infrastructure.Tests.Database;

[Collection("db")]
public class MigrationTests
{
    [Fact]
    public async Task Empty_database_is_migrated_at_start_to_the_model_with_no_pending_changes()
    {
        await using var db = DbFixture.Context(DbFixture.Migrator);

        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
    }
}
