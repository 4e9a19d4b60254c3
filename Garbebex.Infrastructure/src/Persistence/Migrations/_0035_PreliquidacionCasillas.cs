using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Crea <c>garbebex_core.preliquidacion_casillas</c>: snapshot de casillas SUNAT por
    /// empresa+período (reemplazado en cada import RCE), bajo la misma RLS que preliquidaciones.
    /// </summary>
    [DbContext(typeof(GarbebexDbContext))]
    [Migration("20260620000000_0035_PreliquidacionCasillas")]
    public partial class _0035_PreliquidacionCasillas : Migration
    {
        /// <summary>
        /// Creates the per-empresa+período casillas snapshot table, with the same row scope as
        /// preliquidaciones.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The numeric(15,2) amounts hold up to 13 integer digits and 2 decimals, so the
            // largest is 9999999999999.99.
            migrationBuilder.CreateTable(name: "preliquidacion_casillas", schema: "garbebex_core", columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                empresa_id = table.Column<Guid>(type: "uuid", nullable: false),
                periodo = table.Column<DateOnly>(type: "date", nullable: false),
                seccion = table.Column<string>(type: "text", nullable: false),
                casilla = table.Column<string>(type: "text", nullable: false),
                etiqueta = table.Column<string>(type: "text", nullable: false),
                registro = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                propuesta = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                declarado = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                diferencia = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                num_ddjj = table.Column<string>(type: "text", nullable: true),
                capturada_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_preliquidacion_casillas", x => x.id);
                // Cascade: deleting an empresa also deletes its casilla rows.
                table.ForeignKey(
                    name: "FK_preliquidacion_casillas_empresas_empresa_id",
                    column: x => x.empresa_id,
                    principalSchema: "garbebex_core",
                    principalTable: "empresas",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

            // Not unique, because one empresa+período holds many casilla rows. It serves lookups
            // by that pair.
            migrationBuilder.CreateIndex(
                name: "ix_preliquidacion_casillas_empresa_periodo",
                schema: "garbebex_core",
                table: "preliquidacion_casillas",
                columns: new[] { "empresa_id", "periodo" });

            // FORCE makes the policy apply to the table owner as well. USING filters reads, and
            // WITH CHECK rejects writes whose empresa_id is outside the caller's scope unless
            // is_owner().
            migrationBuilder.Sql(@"
ALTER TABLE garbebex_core.preliquidacion_casillas ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.preliquidacion_casillas FORCE ROW LEVEL SECURITY;

CREATE POLICY preliquidacion_casillas_scope ON garbebex_core.preliquidacion_casillas
    AS PERMISSIVE FOR ALL
    USING (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())
    WITH CHECK (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner());
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its index and policy, so Down needs no DROP POLICY.
            migrationBuilder.DropTable(name: "preliquidacion_casillas", schema: "garbebex_core");
        }
    }
}
