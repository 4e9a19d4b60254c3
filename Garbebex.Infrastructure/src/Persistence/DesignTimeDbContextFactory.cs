using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Garbebex.Infrastructure.Persistence;

/// <summary>
/// Factory usada por el CLI de EF Core (<c>dotnet ef</c>) para generar
/// migrations. En runtime el DbContext se construye desde DI con la connection
/// string de la base real; durante el diseño no hay DI de la app disponible y
/// EF necesita saber contra qué dialecto/schema generar las tablas.
///
/// <para><b>Connection string</b></para>
/// Toma <c>GARBEBEX_DB_CONNECTION</c> si está presente; en su defecto usa una
/// connection local de diseño. Es suficiente para que el provider
/// Npgsql arme el modelo — EF nunca abre la conexión en <c>dotnet ef migrations
/// add</c>, sólo necesita saber que existe un provider.
///
/// Si se desea aplicar la migration desde aquí, se puede setear la variable a
/// una connection real.
/// </summary>
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<GarbebexDbContext>
{
    public GarbebexDbContext CreateDbContext(string[] args)
    {
        // GARBEBEX_DB_CONNECTION takes priority. The fallback only needs to be a valid Npgsql
        // connection string for generating migrations.
        var connection =
            Environment.GetEnvironmentVariable("GARBEBEX_DB_CONNECTION") ??
            "Host=localhost;Port=5433;Database=garbebex_db;Username=garbebex_user;Password=design_time_dummy";

        var builder = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<GarbebexDbContext>();
        // These are the same migration options the initializer uses, so migrations generated here
        // match what gets applied at startup.
        builder.UseNpgsql(connection, GarbebexDbContext.ConfigureNpgsqlMigrations);

        // The caller owns this context. It is built directly, not through DI.
        return new GarbebexDbContext(builder.Options);
    }
}
