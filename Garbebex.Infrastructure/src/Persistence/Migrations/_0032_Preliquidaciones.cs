#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Crea <c>garbebex_core.preliquidaciones</c> (una fila por empresa+período) y
    /// <c>garbebex_core.preliquidacion_events</c> (eventos <c>CALCULADA</c>/<c>RECALCULADA</c>/
    /// <c>INVALIDADA</c> con hash-chain de 32 bytes por evento).
    /// Ambas quedan bajo Row-Level Security sobre
    /// <c>garbebex_core.current_user_empresa_scope()</c> o <c>garbebex_core.is_owner()</c>.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::Garbebex.Infrastructure.Persistence.GarbebexDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260613230909_0032_Preliquidaciones")]
    public partial class _0032_Preliquidaciones : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Money columns are numeric(15,2): up to 13 integer digits and 2 decimals, for example
            // 9999999999999.99. coeficiente_renta is numeric(8,4), at most 9999.9999, and may be
            // null.
            migrationBuilder.CreateTable(name: "preliquidaciones", schema: "garbebex_core", columns: table => new
            {
                id = table.Column<global::System.Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                empresa_id = table.Column<global::System.Guid>(type: "uuid", nullable: false),
                periodo = table.Column<global::System.DateOnly>(type: "date", nullable: false),
                igv_compras = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                igv_ventas = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                credito_fiscal = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                renta_pago_a_cuenta = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                coeficiente_renta = table.Column<decimal>(type: "numeric(8,4)", nullable: true),
                regimen_renta = table.Column<string>(type: "text", nullable: false),
                fuente = table.Column<string>(type: "text", nullable: false, defaultValue: "SIRE"),
                rules_version_used = table.Column<string>(type: "text", nullable: true),
                observaciones = table.Column<string>(type: "jsonb", nullable: false, defaultValueSql: "'[]'::jsonb"),
                calculada_at = table.Column<global::System.DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                calculada_by = table.Column<global::System.Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // The key is filled by gen_random_uuid() when an insert leaves id out, so callers
                // may omit it.
                table.PrimaryKey("PK_preliquidaciones", x => x.id);
                // The comparison is case-sensitive, so a value such as 'coeficiente' is rejected.
                // The column has no default, so every insert must supply one of the two literals.
                table.CheckConstraint("ck_preliquidaciones_regimen", "regimen_renta IN ('COEFICIENTE','PORCENTAJE_FIJO')");
                // Deleting an empresa deletes all of its preliquidaciones along with it.
                table.ForeignKey(
                    name: "FK_preliquidaciones_empresas_empresa_id",
                    column: x => x.empresa_id,
                    principalSchema: "garbebex_core",
                    principalTable: "empresas",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            });

            // An event can exist without a preliquidacion, because preliquidacion_id is nullable.
            // The metadata column is required and has no default, so each insert must pass a JSON
            // value, even if it is just an empty object.
            migrationBuilder.CreateTable(name: "preliquidacion_events", schema: "garbebex_core", columns: table => new
            {
                id = table.Column<global::System.Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                empresa_id = table.Column<global::System.Guid>(type: "uuid", nullable: false),
                preliquidacion_id = table.Column<global::System.Guid>(type: "uuid", nullable: true),
                event_type = table.Column<string>(type: "text", nullable: false),
                metadata = table.Column<string>(type: "jsonb", nullable: false),
                prev_hash = table.Column<byte[]>(type: "bytea", nullable: false),
                curr_hash = table.Column<byte[]>(type: "bytea", nullable: false),
                created_at = table.Column<global::System.DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                created_by = table.Column<global::System.Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_preliquidacion_events", x => x.id);
                // The event_type check is case-sensitive, just like the regimen check.
                table.CheckConstraint("ck_preliquidacion_events_event_type", "event_type IN ('CALCULADA','RECALCULADA','INVALIDADA')");
                // Both hashes must be exactly 32 bytes, so even the first event of a company needs
                // a 32-byte prev_hash. The database checks only the length; it does not check that
                // prev_hash matches the curr_hash of an earlier row.
                table.CheckConstraint("ck_preliquidacion_events_hash_len", "octet_length(curr_hash) = 32 AND octet_length(prev_hash) = 32");
                // Cascading from empresas removes a company's whole event chain when the company
                // is deleted.
                table.ForeignKey(
                    name: "FK_preliquidacion_events_empresas_empresa_id",
                    column: x => x.empresa_id,
                    principalSchema: "garbebex_core",
                    principalTable: "empresas",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                // SetNull keeps the events when their preliquidacion is deleted and clears
                // preliquidacion_id instead. This is why that column had to be nullable.
                table.ForeignKey(
                    name: "FK_preliquidacion_events_preliquidaciones_preliquidacion_id",
                    column: x => x.preliquidacion_id,
                    principalSchema: "garbebex_core",
                    principalTable: "preliquidaciones",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.SetNull);
            });

            // The key is empresa_id ascending, then created_at descending. It matches a
            // per-company query ordered newest first, such as WHERE empresa_id = X ORDER BY
            // created_at DESC LIMIT 20, which can read the index in order without a sort.
            migrationBuilder.CreateIndex(
                name: "ix_preliquidacion_events_empresa_created",
                schema: "garbebex_core",
                table: "preliquidacion_events",
                columns: new[] { "empresa_id", "created_at" },
                descending: new[] { false, true });

            // This plain index on the foreign key lets the database find the events of one
            // preliquidacion quickly. It also speeds the SetNull update that runs when a
            // preliquidacion is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_preliquidacion_events_preliquidacion_id",
                schema: "garbebex_core",
                table: "preliquidacion_events",
                column: "preliquidacion_id");

            // Being unique, this index allows one row per empresa and period. A second insert for
            // the same company and the same periodo fails with a unique violation, so
            // recalculating a period has to change the existing row. The descending periodo
            // returns a company's latest period first.
            migrationBuilder.CreateIndex(
                name: "ix_preliquidaciones_empresa_periodo",
                schema: "garbebex_core",
                table: "preliquidaciones",
                columns: new[] { "empresa_id", "periodo" },
                unique: true,
                descending: new[] { false, true });

            // Row-Level Security: cada usuario sólo ve las filas de sus empresas, salvo el owner.
            migrationBuilder.Sql(@"
ALTER TABLE garbebex_core.preliquidaciones ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.preliquidaciones FORCE ROW LEVEL SECURITY;

CREATE POLICY preliquidaciones_scope ON garbebex_core.preliquidaciones
    AS PERMISSIVE FOR ALL
    USING (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())
    WITH CHECK (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner());

ALTER TABLE garbebex_core.preliquidacion_events ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.preliquidacion_events FORCE ROW LEVEL SECURITY;

CREATE POLICY preliquidacion_events_scope ON garbebex_core.preliquidacion_events
    AS PERMISSIVE FOR ALL
    USING (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())
    WITH CHECK (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner());
");
        }
    }
}
#pragma warning restore CA1814
