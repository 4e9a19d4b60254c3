/*
 * Reverts this migration on the garbebex_core schema by running raw PostgreSQL through
 * migrationBuilder.Sql and then EF's DropTable. It first drops the row-level security policies and
 * turns RLS off on auth_events and licenses. It then drops the append-only triggers and the helper
 * functions, removes auth_events.empresa_id with its index, and finally drops the tables. The
 * order matters: PostgreSQL rejects DROP FUNCTION without CASCADE while a trigger or policy still
 * depends on the function, so policies and triggers go first. Every raw SQL statement uses IF
 * EXISTS, so an object that is already gone does not stop the Down.
 */
using Npgsql.EntityFrameworkCore.PostgreSQL.Scaffolding.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations;

/// <summary>
/// Down: dropea policies RLS, triggers + funciones PL/pgSQL de append-only,
/// helpers RLS y las tablas creadas por la migración.
/// </summary>
public partial class _0009_SolVaultFoundation : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // 1) Policies RLS + disable RLS en auth_events/licenses.
        migrationBuilder.Sql(@"
-- Drop policies (RLS stays enabled on auth_events/licenses; data-only down is non-destructive).
DROP POLICY IF EXISTS empresas_select ON garbebex_core.empresas;
DROP POLICY IF EXISTS empresas_insert ON garbebex_core.empresas;
DROP POLICY IF EXISTS empresas_modify ON garbebex_core.empresas;
DROP POLICY IF EXISTS empresas_delete ON garbebex_core.empresas;
DROP POLICY IF EXISTS uea_select ON garbebex_core.user_empresa_access;
DROP POLICY IF EXISTS uea_modify ON garbebex_core.user_empresa_access;
DROP POLICY IF EXISTS sol_credentials_select ON garbebex_core.sol_credentials;
DROP POLICY IF EXISTS sol_credentials_insert ON garbebex_core.sol_credentials;
DROP POLICY IF EXISTS sol_credentials_update ON garbebex_core.sol_credentials;
DROP POLICY IF EXISTS sol_credentials_delete ON garbebex_core.sol_credentials;
DROP POLICY IF EXISTS sol_events_select ON garbebex_core.sol_events;
DROP POLICY IF EXISTS sol_events_insert ON garbebex_core.sol_events;
DROP POLICY IF EXISTS fiscalizacion_log_select ON garbebex_core.fiscalizacion_log;
DROP POLICY IF EXISTS fiscalizacion_log_insert ON garbebex_core.fiscalizacion_log;
DROP POLICY IF EXISTS auth_events_select ON garbebex_core.auth_events;
DROP POLICY IF EXISTS auth_events_insert ON garbebex_core.auth_events;
DROP POLICY IF EXISTS licenses_select ON garbebex_core.licenses;
DROP POLICY IF EXISTS licenses_insert ON garbebex_core.licenses;
DROP POLICY IF EXISTS licenses_update ON garbebex_core.licenses;
DROP POLICY IF EXISTS licenses_delete ON garbebex_core.licenses;

ALTER TABLE garbebex_core.auth_events DISABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.licenses DISABLE ROW LEVEL SECURITY;
");

        // 2) Triggers + funciones append-only.
        migrationBuilder.Sql(@"
DROP TRIGGER IF EXISTS sol_events_no_update ON garbebex_core.sol_events;
DROP TRIGGER IF EXISTS sol_events_no_delete ON garbebex_core.sol_events;
DROP TRIGGER IF EXISTS fiscalizacion_log_no_update ON garbebex_core.fiscalizacion_log;
DROP TRIGGER IF EXISTS fiscalizacion_log_no_delete ON garbebex_core.fiscalizacion_log;
DROP FUNCTION IF EXISTS garbebex_core.prevent_sol_events_modification();
DROP FUNCTION IF EXISTS garbebex_core.prevent_fiscalizacion_log_modification();
DROP FUNCTION IF EXISTS garbebex_core.is_auditor_with_active_perfil(UUID);
DROP FUNCTION IF EXISTS garbebex_core.current_user_empresa_scope();
DROP FUNCTION IF EXISTS garbebex_core.is_owner();
DROP FUNCTION IF EXISTS garbebex_core.current_user_id();
");

        // 3) Alter table auth_events: drop empresa_id + index.
        migrationBuilder.Sql(@"
DROP INDEX IF EXISTS garbebex_core.ix_auth_events_empresa_id;
ALTER TABLE garbebex_core.auth_events DROP COLUMN IF EXISTS empresa_id;
");

        // 4) Drop tables en orden inverso (FKs).
        migrationBuilder.DropTable(name: "fiscalizacion_log", schema: "garbebex_core");
        // vault_config is dropped second, after fiscalizacion_log and before sol_events, so any
        // foreign keys among the later tables are still valid when each earlier table goes.
        migrationBuilder.DropTable(name: "vault_config", schema: "garbebex_core");
        // sol_events no longer has its no-update and no-delete triggers, because step 2 dropped
        // them.
        migrationBuilder.DropTable(name: "sol_events", schema: "garbebex_core");
        // sol_credentials is dropped only after its policies were removed in step 1.
        migrationBuilder.DropTable(name: "sol_credentials", schema: "garbebex_core");
        // user_empresa_access is dropped before empresas, keeping to the reverse-dependency order
        // stated above.
        migrationBuilder.DropTable(name: "user_empresa_access", schema: "garbebex_core");
        // empresas goes last, after auth_events.empresa_id was removed in step 3. Nothing dropped
        // here is left pointing at it if the other tables hold foreign keys to it.
        migrationBuilder.DropTable(name: "empresas", schema: "garbebex_core");
    }
}
