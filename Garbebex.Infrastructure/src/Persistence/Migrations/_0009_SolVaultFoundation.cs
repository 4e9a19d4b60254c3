/*
 * Creates PostgreSQL tables, indexes, functions, triggers and row-level security in the
 * garbebex_core schema for companies, per-user company grants, encrypted credentials, vault
 * settings and two hash-chained logs. Up runs in a required order: it creates the six tables with
 * their keys, checks and foreign keys, then the indexes, then raw SQL that depends on all of them.
 * The raw SQL adds a nullable empresa_id to auth_events, defines helper functions, makes
 * sol_events and fiscalizacion_log reject UPDATE and DELETE through triggers, and then forces
 * row-level security with policies that call those helpers. users, auth_events and licenses are
 * referenced but not created here, so they must exist before Up runs. Every owner or scope check
 * reads the garbebex.user_id session setting: when it is missing, empty or not a uuid,
 * current_user_id returns null, is_owner returns false and the scope is an empty array, while
 * policies that check TRUE still admit their writes.
 */
using System;
using System.Net;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GarbebexDbContext))]
    [Migration("20260515013319_0009_SolVaultFoundation")]
    public partial class _0009_SolVaultFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each company row gets a server-generated uuid id and one owning user. Only users for
            // whom is_owner() returns true pass the insert, update and delete policies. Other
            // users can only read companies listed in their current user_empresa_access grants.
            migrationBuilder.CreateTable(
                name: "empresas",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                    ruc = table.Column<string>(type: "character varying(11)", maxLength: 11, nullable: false),
                    razon_social = table.Column<string>(type: "text", nullable: false),
                    owner_user_id = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_empresas", x => x.id);
                    // Runs alongside the varchar(11) limit, so a ruc must be exactly eleven ASCII
                    // digits: 20123456789 passes, while 2012345678 (ten digits) or 2012345678A
                    // fails the regex.
                    table.CheckConstraint("ck_empresas_ruc", "ruc ~ '^[0-9]{11}$'");
                    // With Restrict, deleting a user who still owns any company fails until those
                    // companies are removed or given another owner_user_id.
                    table.ForeignKey(
                        name: "FK_empresas_users_owner_user_id",
                        column: x => x.owner_user_id,
                        principalSchema: "garbebex_core",
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row grants one user access to one company with a free-text role.
            // current_user_empresa_scope counts a row only while valid_from <= now() and
            // valid_until is null or later than now(). A grant can therefore be ended by setting
            // valid_until, and a grant with a future valid_from has no effect until then. No
            // foreign keys are declared on user_id or empresa_id.
            migrationBuilder.CreateTable(
                name: "user_empresa_access",
                schema: "garbebex_core",
                columns: table => new
                {
                    user_id = table.Column<Guid>(type: "uuid", nullable: false),
                    empresa_id = table.Column<Guid>(type: "uuid", nullable: false),
                    role = table.Column<string>(type: "text", nullable: false),
                    valid_from = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    valid_until = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
                },
                constraints: table =>
                {
                    // The composite key allows one grant per user and company. Changing the role
                    // or validity window means updating that row, because a second insert for the
                    // same pair violates the key. Only owners can insert, update or delete rows.
                    // Other users can read only their own rows, which are the rows the scope
                    // function looks up.
                    table.PrimaryKey("PK_user_empresa_access", x => new { x.user_id, x.empresa_id });
                });

            // Password material is stored only as ciphertext, IV and tag. kek_version starts at 1
            // and marks which key version encrypted the blob.
            migrationBuilder.CreateTable(
                name: "sol_credentials",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                    empresa_id = table.Column<Guid>(type: "uuid", nullable: false),
                    ruc = table.Column<string>(type: "character varying(11)", maxLength: 11, nullable: false),
                    usuario_sol = table.Column<string>(type: "text", nullable: false),
                    clave_cifrada = table.Column<byte[]>(type: "bytea", nullable: true),
                    iv = table.Column<byte[]>(type: "bytea", nullable: true),
                    auth_tag = table.Column<byte[]>(type: "bytea", nullable: true),
                    kek_version = table.Column<int>(type: "integer", nullable: false, defaultValue: 1),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    deleted_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sol_credentials", x => x.id);
                    // Repeats the eleven-digit ruc rule from empresas. It is checked on this row's
                    // own ruc value, independent of the company's ruc.
                    table.CheckConstraint("ck_sol_credentials_ruc", "ruc ~ '^[0-9]{11}$'");
                    // iv may be null, but when it is present it must be exactly 12 bytes. For
                    // example, an 8-byte or 16-byte value is rejected on insert or update.
                    table.CheckConstraint("ck_sol_credentials_iv_len", "iv IS NULL OR octet_length(iv) = 12");
                    // auth_tag follows the same pattern with a fixed 16 bytes. Unlike the recovery
                    // fields in vault_config, nothing forces clave_cifrada, iv and auth_tag to be
                    // all set or all null together.
                    table.CheckConstraint("ck_sol_credentials_tag_len", "auth_tag IS NULL OR octet_length(auth_tag) = 16");
                    // Cascade removes every credential row of a deleted company, soft-deleted or
                    // not. Reads, inserts and updates are allowed for owners or users whose
                    // current scope includes empresa_id, but deletes are allowed for owners only.
                    table.ForeignKey(
                        name: "FK_sol_credentials_empresas_empresa_id",
                        column: x => x.empresa_id,
                        principalSchema: "garbebex_core",
                        principalTable: "empresas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Events are appended with an identity id taken from a sequence. An explicit id
            // supplied on insert is still accepted because the column is identity by default. Any
            // session may insert, but reading is limited to owners, or to users whose current
            // scope contains the row's empresa_id. Rows with a null empresa_id, such as vault
            // events, are visible only to owners. hash and prev_hash are plain text filled by the
            // inserting code, and the database does not compute or verify them.
            migrationBuilder.CreateTable(
                name: "sol_events",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    event_type = table.Column<string>(type: "text", nullable: false),
                    empresa_id = table.Column<Guid>(type: "uuid", nullable: true),
                    user_id = table.Column<Guid>(type: "uuid", nullable: true),
                    operation = table.Column<string>(type: "text", nullable: true),
                    payload = table.Column<string>(type: "jsonb", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    hash = table.Column<string>(type: "text", nullable: false),
                    prev_hash = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // Rows are insert-only; a trigger further down rejects every UPDATE and
                    // DELETE. hash and prev_hash link each row to the one before it, so
                    // changing or removing a row breaks the chain.
                    table.PrimaryKey("PK_sol_events", x => x.id);
                    // Only these seventeen exact, case-sensitive strings are accepted, so
                    // 'sol_used' or any new event name fails the insert. Adding an event type
                    // means replacing this constraint in a migration before code writes it.
                    table.CheckConstraint("ck_sol_events_event_type", "event_type IN ('VAULT_INITIALIZED','VAULT_RESEALED','VAULT_LOCKED','VAULT_UNLOCKED','VAULT_KEK_DERIVED','VAULT_TPM_SEAL_OK','VAULT_TPM_SEAL_FAILED','VAULT_TPM_UNSEAL_OK','VAULT_TPM_UNSEAL_FAILED','SOL_STORED','SOL_USED','SOL_ROTATED','SOL_DELETED','EMPRESA_CREATED','EMPRESA_DELETED','USER_EMPRESA_GRANTED','USER_EMPRESA_REVOKED')");
                    table.ForeignKey(
                        name: "FK_sol_events_empresas_empresa_id",
                        column: x => x.empresa_id,
                        principalSchema: "garbebex_core",
                        principalTable: "empresas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_sol_events_users_user_id",
                        column: x => x.user_id,
                        principalSchema: "garbebex_core",
                        principalTable: "users",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // This table holds the single vault settings row. hkdf_info defaults to a
            // fixed text, and kek_version and created_at get defaults, so a bare insert with
            // only defaults succeeds.
            migrationBuilder.CreateTable(
                name: "vault_config",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "'00000000-0000-0000-0000-000000000000'::uuid"),
                    kek_salt = table.Column<byte[]>(type: "bytea", nullable: true),
                    hkdf_info = table.Column<string>(type: "text", nullable: false, defaultValue: "garbebex-sol-vault-v1"),
                    tpm_seal_blob = table.Column<byte[]>(type: "bytea", nullable: true),
                    sealed_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    pcr_baseline = table.Column<string>(type: "jsonb", nullable: true),
                    recovery_passphrase_hash = table.Column<string>(type: "text", nullable: true),
                    recovery_salt = table.Column<byte[]>(type: "bytea", nullable: true),
                    recovery_kek_blob = table.Column<byte[]>(type: "bytea", nullable: true),
                    recovery_kek_iv = table.Column<byte[]>(type: "bytea", nullable: true),
                    recovery_kek_tag = table.Column<byte[]>(type: "bytea", nullable: true),
                    kek_version = table.Column<int>(type: "integer", nullable: false, defaultValue: 1),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Together with the next check, the key limits the table to at most one row.
                    // id must equal its own default, so a second insert always collides on the
                    // primary key.
                    table.PrimaryKey("PK_vault_config", x => x.id);
                    table.CheckConstraint("ck_vault_config_singleton", "id = '00000000-0000-0000-0000-000000000000'::uuid");
                    // kek_salt stays null until it is set, and after that it must be exactly 32
                    // bytes. A 16-byte salt, for example, is rejected.
                    table.CheckConstraint("ck_vault_config_kek_salt_len", "kek_salt IS NULL OR octet_length(kek_salt) = 32");
                    // recovery_salt uses the same null-or-32-bytes rule as kek_salt.
                    table.CheckConstraint("ck_vault_config_recovery_salt_len", "recovery_salt IS NULL OR octet_length(recovery_salt) = 32");
                    // recovery_kek_iv is null or exactly 12 bytes, matching the iv length rule on
                    // sol_credentials.
                    table.CheckConstraint("ck_vault_config_recovery_iv_len", "recovery_kek_iv IS NULL OR octet_length(recovery_kek_iv) = 12");
                    // recovery_kek_tag is null or exactly 16 bytes, matching auth_tag on
                    // sol_credentials.
                    table.CheckConstraint("ck_vault_config_recovery_tag_len", "recovery_kek_tag IS NULL OR octet_length(recovery_kek_tag) = 16");
                    // The five recovery columns must be written or cleared together in one
                    // statement. For example, setting only recovery_salt, or nulling the hash
                    // while the blob remains, fails. tpm_seal_blob, sealed_at and pcr_baseline are
                    // not tied to each other by any check.
                    table.CheckConstraint("ck_vault_config_recovery_all_or_none", "(recovery_passphrase_hash IS NULL AND recovery_salt IS NULL AND recovery_kek_blob IS NULL AND recovery_kek_iv IS NULL AND recovery_kek_tag IS NULL) OR (recovery_passphrase_hash IS NOT NULL AND recovery_salt IS NOT NULL AND recovery_kek_blob IS NOT NULL AND recovery_kek_iv IS NOT NULL AND recovery_kek_tag IS NOT NULL)");
                });

            // The log is insert-only through a trigger further down, and hash_propio/hash_anterior chain
            // its rows like sol_events. perfil_id has no foreign key, so any uuid or null is
            // accepted.
            migrationBuilder.CreateTable(
                name: "fiscalizacion_log",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    perfil_id = table.Column<Guid>(type: "uuid", nullable: true),
                    empresa_id = table.Column<Guid>(type: "uuid", nullable: true),
                    accion = table.Column<string>(type: "text", nullable: false),
                    detalle = table.Column<string>(type: "jsonb", nullable: false),
                    ip_origen = table.Column<IPAddress>(type: "inet", nullable: true),
                    ocurrido_en = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    hash_propio = table.Column<string>(type: "text", nullable: false),
                    hash_anterior = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // Any session may insert log rows. Reading passes for owners or when
                    // is_auditor_with_active_perfil(perfil_id) returns true, and that function
                    // returns FALSE for every input. ip_origen uses the inet type and maps to
                    // IPAddress on the .NET side.
                    table.PrimaryKey("PK_fiscalizacion_log", x => x.id);
                    table.ForeignKey(
                        name: "FK_fiscalizacion_log_empresas_empresa_id",
                        column: x => x.empresa_id,
                        principalSchema: "garbebex_core",
                        principalTable: "empresas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Unique ruc allows only one company per tax number, so a second company with
            // 20123456789 fails even if its razon_social differs.
            migrationBuilder.CreateIndex(
                name: "ix_empresas_ruc",
                schema: "garbebex_core",
                table: "empresas",
                column: "ruc",
                unique: true);

            // Indexes owner_user_id so that lookups of a user's companies, and the Restrict check
            // when a user row is deleted, do not scan all of empresas.
            migrationBuilder.CreateIndex(
                name: "ix_empresas_owner_user_id",
                schema: "garbebex_core",
                table: "empresas",
                column: "owner_user_id");

            // Serves the user_id = v_uid filter that current_user_empresa_scope runs inside the
            // row-level security policies.
            migrationBuilder.CreateIndex(
                name: "ix_user_empresa_access_user_id",
                schema: "garbebex_core",
                table: "user_empresa_access",
                column: "user_id");

            // The primary key leads with user_id, so lookups of all grants for one company need
            // this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_user_empresa_access_empresa_id",
                schema: "garbebex_core",
                table: "user_empresa_access",
                column: "empresa_id");

            // Plain index for fetching every credential of a company, including soft-deleted rows,
            // and for the cascade delete from empresas.
            migrationBuilder.CreateIndex(
                name: "ix_sol_credentials_empresa_id",
                schema: "garbebex_core",
                table: "sol_credentials",
                column: "empresa_id");

            // Partial unique index that allows at most one row with a null deleted_at per company,
            // while soft-deleted rows are unlimited. For example, a company with row A deleted and
            // row B active cannot insert row C until B gets a deleted_at, after which C becomes
            // the active one.
            migrationBuilder.CreateIndex(
                name: "ix_sol_credentials_empresa_active",
                schema: "garbebex_core",
                table: "sol_credentials",
                column: "empresa_id",
                unique: true,
                filter: "deleted_at IS NULL");

            // Supports time-range scans over all events regardless of company or type.
            migrationBuilder.CreateIndex(
                name: "ix_sol_events_created_at",
                schema: "garbebex_core",
                table: "sol_events",
                column: "created_at");

            // Serves reads that filter by empresa_id, as the select policy does, and then range or
            // order by created_at.
            migrationBuilder.CreateIndex(
                name: "ix_sol_events_empresa_created",
                schema: "garbebex_core",
                table: "sol_events",
                columns: new[] { "empresa_id", "created_at" });

            // Serves queries for one event type over a time window, for example SOL_USED in the
            // last day.
            migrationBuilder.CreateIndex(
                name: "ix_sol_events_event_type_created",
                schema: "garbebex_core",
                table: "sol_events",
                columns: new[] { "event_type", "created_at" });

            // Supports lookups of events by user and the foreign-key check when a user row is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_sol_events_user_id",
                schema: "garbebex_core",
                table: "sol_events",
                column: "user_id");

            // perfil_id has no foreign key, and this index serves lookups by it, such as the
            // per-row argument passed to is_auditor_with_active_perfil.
            migrationBuilder.CreateIndex(
                name: "ix_fiscalizacion_log_perfil",
                schema: "garbebex_core",
                table: "fiscalizacion_log",
                column: "perfil_id");

            // Supports time-range reads of the log by ocurrido_en, which defaults to now() at
            // insert.
            migrationBuilder.CreateIndex(
                name: "ix_fiscalizacion_log_ocurrido_en",
                schema: "garbebex_core",
                table: "fiscalizacion_log",
                column: "ocurrido_en");

            // Covers lookups of log rows by company and the foreign-key check when a company is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_fiscalizacion_log_empresa_id",
                schema: "garbebex_core",
                table: "fiscalizacion_log",
                column: "empresa_id");

            // === auth_events.empresa_id backfill ===
            // Nullable FK para preservar row en SetNull cascade, con índice.
            migrationBuilder.Sql(@"
ALTER TABLE garbebex_core.auth_events
    ADD COLUMN IF NOT EXISTS empresa_id UUID NULL
    REFERENCES garbebex_core.empresas(id) ON DELETE SET NULL;

CREATE INDEX IF NOT EXISTS ix_auth_events_empresa_id
    ON garbebex_core.auth_events(empresa_id);
");

            // === RLS helper functions ===
            migrationBuilder.Sql(@"
CREATE OR REPLACE FUNCTION garbebex_core.current_user_id() RETURNS UUID AS $$
DECLARE
    v_uid TEXT;
BEGIN
    v_uid := current_setting('garbebex.user_id', true);
    IF v_uid IS NULL OR v_uid = '' THEN
        RETURN NULL;
    END IF;
    RETURN v_uid::UUID;
EXCEPTION WHEN others THEN
    RETURN NULL;
END;
$$ LANGUAGE plpgsql STABLE SECURITY DEFINER;

CREATE OR REPLACE FUNCTION garbebex_core.is_owner() RETURNS BOOLEAN AS $$
DECLARE
    v_uid UUID;
BEGIN
    v_uid := garbebex_core.current_user_id();
    IF v_uid IS NULL THEN RETURN FALSE; END IF;
    RETURN EXISTS(
        SELECT 1 FROM garbebex_core.users
        WHERE id = v_uid AND role = 'OWNER' AND is_active
    );
END;
$$ LANGUAGE plpgsql STABLE SECURITY DEFINER;

CREATE OR REPLACE FUNCTION garbebex_core.current_user_empresa_scope() RETURNS UUID[] AS $$
DECLARE
    v_uid UUID;
    v_ids UUID[];
BEGIN
    v_uid := garbebex_core.current_user_id();
    IF v_uid IS NULL THEN RETURN ARRAY[]::UUID[]; END IF;
    SELECT array_agg(empresa_id) INTO v_ids
    FROM garbebex_core.user_empresa_access
    WHERE user_id = v_uid
      AND valid_from <= now()
      AND (valid_until IS NULL OR valid_until > now());
    RETURN COALESCE(v_ids, ARRAY[]::UUID[]);
END;
$$ LANGUAGE plpgsql STABLE SECURITY DEFINER;

-- Stub para EPIC-003. EPIC-031 (DS 303) implementa la lógica real cuando
-- exista fiscalizacion_perfiles. Hasta entonces solo is_owner() puede leer.
CREATE OR REPLACE FUNCTION garbebex_core.is_auditor_with_active_perfil(_perfil_id UUID) RETURNS BOOLEAN AS $$
BEGIN
    RETURN FALSE;
END;
$$ LANGUAGE plpgsql STABLE SECURITY DEFINER;
");

            // === Insert-only triggers (fintech + DS 303 audit chain) ===
            // UPDATE/DELETE: DB-level enforcement. App no debe ni intentar.
            migrationBuilder.Sql(@"
CREATE FUNCTION garbebex_core.prevent_sol_events_modification() RETURNS TRIGGER AS $$
BEGIN
    RAISE EXCEPTION 'sol_events is insert-only (fintech audit chain)';
END;
$$ LANGUAGE plpgsql;

CREATE TRIGGER sol_events_no_update BEFORE UPDATE ON garbebex_core.sol_events
    FOR EACH ROW EXECUTE FUNCTION garbebex_core.prevent_sol_events_modification();

CREATE TRIGGER sol_events_no_delete BEFORE DELETE ON garbebex_core.sol_events
    FOR EACH ROW EXECUTE FUNCTION garbebex_core.prevent_sol_events_modification();

CREATE FUNCTION garbebex_core.prevent_fiscalizacion_log_modification() RETURNS TRIGGER AS $$
BEGIN
    RAISE EXCEPTION 'fiscalizacion_log is insert-only (DS 303-2025-EF compliance)';
END;
$$ LANGUAGE plpgsql;

CREATE TRIGGER fiscalizacion_log_no_update BEFORE UPDATE ON garbebex_core.fiscalizacion_log
    FOR EACH ROW EXECUTE FUNCTION garbebex_core.prevent_fiscalizacion_log_modification();

CREATE TRIGGER fiscalizacion_log_no_delete BEFORE DELETE ON garbebex_core.fiscalizacion_log
    FOR EACH ROW EXECUTE FUNCTION garbebex_core.prevent_fiscalizacion_log_modification();
");

            // === RLS policies ===
            migrationBuilder.Sql(@"
-- empresas
ALTER TABLE garbebex_core.empresas ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.empresas FORCE ROW LEVEL SECURITY;
CREATE POLICY empresas_select ON garbebex_core.empresas FOR SELECT
    USING (garbebex_core.is_owner() OR id = ANY(garbebex_core.current_user_empresa_scope()));
CREATE POLICY empresas_insert ON garbebex_core.empresas FOR INSERT
    WITH CHECK (garbebex_core.is_owner());
CREATE POLICY empresas_modify ON garbebex_core.empresas FOR UPDATE
    USING (garbebex_core.is_owner());
CREATE POLICY empresas_delete ON garbebex_core.empresas FOR DELETE
    USING (garbebex_core.is_owner());

-- user_empresa_access
ALTER TABLE garbebex_core.user_empresa_access ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.user_empresa_access FORCE ROW LEVEL SECURITY;
CREATE POLICY uea_select ON garbebex_core.user_empresa_access FOR SELECT
    USING (garbebex_core.is_owner() OR user_id = garbebex_core.current_user_id());
CREATE POLICY uea_modify ON garbebex_core.user_empresa_access FOR ALL
    USING (garbebex_core.is_owner())
    WITH CHECK (garbebex_core.is_owner());

-- sol_credentials (multi-tenant scope)
ALTER TABLE garbebex_core.sol_credentials ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.sol_credentials FORCE ROW LEVEL SECURITY;
CREATE POLICY sol_credentials_select ON garbebex_core.sol_credentials FOR SELECT
    USING (garbebex_core.is_owner() OR empresa_id = ANY(garbebex_core.current_user_empresa_scope()));
CREATE POLICY sol_credentials_insert ON garbebex_core.sol_credentials FOR INSERT
    WITH CHECK (garbebex_core.is_owner() OR empresa_id = ANY(garbebex_core.current_user_empresa_scope()));
CREATE POLICY sol_credentials_update ON garbebex_core.sol_credentials FOR UPDATE
    USING (garbebex_core.is_owner() OR empresa_id = ANY(garbebex_core.current_user_empresa_scope()));
CREATE POLICY sol_credentials_delete ON garbebex_core.sol_credentials FOR DELETE
    USING (garbebex_core.is_owner());

-- sol_events (audit chain INSERT abierto consistente con auth_events STORY-0019).
-- SELECT scoped por empresa. Hash chain SHA-256 STORY-0024 detecta tampering.
-- Legacy garbebex_arquitectura_v2.md:419 (Log inmutable detectable, hash encadenado).
-- Defense in depth en INSERT path queda fuera de scope (STORY-0019 ya estableció
-- el pattern WITH CHECK TRUE en auth_events).
ALTER TABLE garbebex_core.sol_events ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.sol_events FORCE ROW LEVEL SECURITY;
CREATE POLICY sol_events_select ON garbebex_core.sol_events FOR SELECT
    USING (garbebex_core.is_owner() OR (empresa_id IS NOT NULL AND empresa_id = ANY(garbebex_core.current_user_empresa_scope())));
CREATE POLICY sol_events_insert ON garbebex_core.sol_events FOR INSERT
    WITH CHECK (TRUE);
-- UPDATE/DELETE bloqueados por trigger insert-only (más fuerte que policy).

-- fiscalizacion_log (DS 303-2025-EF; endpoints en EPIC-031)
ALTER TABLE garbebex_core.fiscalizacion_log ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.fiscalizacion_log FORCE ROW LEVEL SECURITY;
CREATE POLICY fiscalizacion_log_select ON garbebex_core.fiscalizacion_log FOR SELECT
    USING (garbebex_core.is_owner() OR garbebex_core.is_auditor_with_active_perfil(perfil_id));
CREATE POLICY fiscalizacion_log_insert ON garbebex_core.fiscalizacion_log FOR INSERT
    WITH CHECK (TRUE);
-- UPDATE/DELETE bloqueados por trigger insert-only.

-- auth_events (backfill RLS — STORY-0019 dejó la tabla sin policy)
ALTER TABLE garbebex_core.auth_events ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.auth_events FORCE ROW LEVEL SECURITY;
CREATE POLICY auth_events_select ON garbebex_core.auth_events FOR SELECT
    USING (garbebex_core.is_owner() OR user_id = garbebex_core.current_user_id());
CREATE POLICY auth_events_insert ON garbebex_core.auth_events FOR INSERT
    WITH CHECK (TRUE);
-- UPDATE/DELETE bloqueados por trigger insert-only (migration 0008).

-- licenses (STORY-0016 audit chain — per-box, no per-empresa).
-- SELECT: solo OWNER (defense in depth). INSERT/UPDATE: WITH CHECK TRUE para
-- que LicenseManager BackgroundService pueda persistir sin HTTP context.
-- DELETE: solo OWNER (no debería pasar — historial preservado por status).
ALTER TABLE garbebex_core.licenses ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.licenses FORCE ROW LEVEL SECURITY;
CREATE POLICY licenses_select ON garbebex_core.licenses FOR SELECT
    USING (garbebex_core.is_owner());
CREATE POLICY licenses_insert ON garbebex_core.licenses FOR INSERT
    WITH CHECK (TRUE);
CREATE POLICY licenses_update ON garbebex_core.licenses FOR UPDATE
    USING (TRUE);
CREATE POLICY licenses_delete ON garbebex_core.licenses FOR DELETE
    USING (garbebex_core.is_owner());
");
        }
    }
}
