namespace Garbebex.Infrastructure.Persistence.Migrations;

using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;

/// <summary>
/// Schema de preliquidaciones bajo `garbebex_core`.
/// Drop las tablas `preliquidaciones` y `preliquidacion_events`.
///
/// El Down migration explícitamente dropa solo las tablas del seed 0032
/// (no toca módulos previos).
/// </summary>
public partial class _0032_Preliquidaciones : Migration
{
    /// <summary>
    /// Drop las tablas del seed, sin afectar el estado de módulos previos.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // 1) Events (auditoría) primero.
        migrationBuilder.DropTable(
            name: "preliquidacion_events",
            schema: "garbebex_core");

        // 2) Table principal.
        migrationBuilder.DropTable(
            name: "preliquidaciones",
            schema: "garbebex_core");
    }
}
