/*
 * Extends the per-company schema in one step. It adds a role check and cascading foreign keys to
 * user_empresa_access and optional API-client secret columns to sol_credentials. It creates the
 * SIRE job and RCE/RVIE import tables, the CCE job and import tables, SUNAT notifications, SUNAFIL
 * records and vault unlock challenges. Up runs two SQL batches in order: the first creates
 * everything and gives vault_unlock_challenges a policy that only needs a current user id, and the
 * second loops over ScopedTables to give every company-owned table the same company-scope policy.
 * Down removes the new tables and the added columns and constraints.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Tablas por empresa posteriores a 0009: SIRE (jobs, RCE/RVIE), CCE, buzón SUNAT, SUNAFIL y
    /// <c>vault_unlock_challenges</c>; completa <c>user_empresa_access</c> (rol, FKs) y
    /// <c>sol_credentials</c> (cliente API). Todas bajo RLS como 0029.
    /// </summary>
    [DbContext(typeof(GarbebexDbContext))]
    [Migration("20260516000000_0010_EmpresaDataTables")]
    public partial class _0010_EmpresaDataTables : Migration
    {
        /// <summary>
        /// This is the body of an SQL array literal, spliced verbatim into ARRAY[...] in the second
        /// Up batch. Each entry must stay a single-quoted name of a table that the first batch
        /// creates and that has an empresa_id column. A name listed here but never created makes
        /// the whole DO block fail, and a new table left off this list gets no row-level security
        /// at all. vault_unlock_challenges is absent because it has no empresa_id column, so it has
        /// its own policy. Each policy is named after its table plus the suffix _scope, so every
        /// entry must also yield a unique policy name.
        /// </summary>
        private const string ScopedTables = "'sire_jobs','rce_imports_log','rce_records','rvie_imports_log','rvie_records','cce_jobs','cce_imports_log','sunat_notifications','sunafil_registros'";

        /// <summary>
        /// The two Sql calls must run in this order, because the policy loop alters tables that
        /// only exist once the first batch has run. Import logs point at their SIRE or CCE job with
        /// ON DELETE RESTRICT, so a job that already has an import log cannot be deleted on its
        /// own. Record rows cascade away with their import log, and every company-owned row
        /// cascades away with its empresa. FORCE ROW LEVEL SECURITY makes the policies apply to the
        /// table owner role as well, not only to other roles.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The sol_credentials consistency check ties the four API-client columns together:
            // either all four are null or all four are set. A partial write, such as client_id
            // without its secret, IV or tag, is rejected, while cliente_api_generado_en stays
            // outside that rule. When present, the IV must be exactly 12 bytes and the tag exactly
            // 16 bytes. Every SHA-256 column must be 32 bytes, matching a SHA-256 digest, and so
            // must each challenge nonce. fail_count is bounded to 0–10, so an eleventh increment
            // violates the check instead of growing. The cce_jobs period check allows a single-day
            // range where inicio equals fin.
            migrationBuilder.Sql(@"
ALTER TABLE garbebex_core.user_empresa_access
    ADD CONSTRAINT ck_user_empresa_access_role CHECK (role IN ('OWNER','ACCOUNTANT','AUXILIARY','SUNAT_AUDITOR')),
    ADD CONSTRAINT ""FK_user_empresa_access_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE,
    ADD CONSTRAINT ""FK_user_empresa_access_users_user_id"" FOREIGN KEY (user_id) REFERENCES garbebex_core.users (id) ON DELETE CASCADE;

ALTER TABLE garbebex_core.sol_credentials
    ADD COLUMN client_id uuid,
    ADD COLUMN client_secret_cifrado bytea,
    ADD COLUMN client_secret_iv bytea,
    ADD COLUMN client_secret_auth_tag bytea,
    ADD COLUMN cliente_api_generado_en timestamp with time zone,
    ADD CONSTRAINT ck_sol_credentials_client_secret_iv_len CHECK (client_secret_iv IS NULL OR octet_length(client_secret_iv) = 12),
    ADD CONSTRAINT ck_sol_credentials_client_secret_tag_len CHECK (client_secret_auth_tag IS NULL OR octet_length(client_secret_auth_tag) = 16),
    ADD CONSTRAINT ck_sol_credentials_cliente_api_consistency CHECK ((client_id IS NULL AND client_secret_cifrado IS NULL AND client_secret_iv IS NULL AND client_secret_auth_tag IS NULL) OR (client_id IS NOT NULL AND client_secret_cifrado IS NOT NULL AND client_secret_iv IS NOT NULL AND client_secret_auth_tag IS NOT NULL));

CREATE TABLE garbebex_core.vault_unlock_challenges (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    device_id uuid NOT NULL,
    challenge_nonce bytea NOT NULL,
    created_at timestamp with time zone NOT NULL DEFAULT (now()),
    expires_at timestamp with time zone NOT NULL,
    verified_at timestamp with time zone,
    status text NOT NULL,
    ip_address inet,
    user_agent text,
    CONSTRAINT ""PK_vault_unlock_challenges"" PRIMARY KEY (id),
    CONSTRAINT ck_vault_unlock_challenges_nonce_len CHECK (octet_length(challenge_nonce) = 32),
    CONSTRAINT ck_vault_unlock_challenges_status CHECK (status IN ('PENDING','VERIFIED','EXPIRED','REJECTED')),
    CONSTRAINT ""FK_vault_unlock_challenges_mobile_devices_device_id"" FOREIGN KEY (device_id) REFERENCES garbebex_core.mobile_devices (id) ON DELETE CASCADE
);
CREATE INDEX ix_vault_unlock_challenges_device_status ON garbebex_core.vault_unlock_challenges (device_id, status);

CREATE TABLE garbebex_core.sire_jobs (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    num_ticket text NOT NULL,
    cod_libro text NOT NULL,
    per_tributario text NOT NULL,
    cod_proceso text NOT NULL,
    cod_estado_proceso text NOT NULL DEFAULT '01',
    des_estado_proceso text,
    nom_archivo_reporte text,
    cod_tipo_archivo_reporte text,
    fail_count integer NOT NULL DEFAULT 0,
    last_fail_reason text,
    created_at timestamp with time zone NOT NULL DEFAULT (now()),
    updated_at timestamp with time zone,
    CONSTRAINT ""PK_sire_jobs"" PRIMARY KEY (id),
    CONSTRAINT ck_sire_jobs_cod_libro CHECK (cod_libro IN ('080000','140000')),
    CONSTRAINT ck_sire_jobs_fail_count CHECK (fail_count >= 0 AND fail_count <= 10),
    CONSTRAINT ""FK_sire_jobs_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE
);
CREATE INDEX ix_sire_jobs_estado_updated ON garbebex_core.sire_jobs (cod_estado_proceso, updated_at);
CREATE UNIQUE INDEX uq_sire_jobs_ticket ON garbebex_core.sire_jobs (empresa_id, num_ticket);

CREATE TABLE garbebex_core.rce_imports_log (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    sire_job_id uuid NOT NULL,
    per_tributario text NOT NULL,
    total_lines integer NOT NULL,
    parsed_ok integer NOT NULL,
    parse_errors integer NOT NULL,
    raw_sha256 bytea NOT NULL,
    imported_at timestamp with time zone NOT NULL DEFAULT (now()),
    imported_by uuid,
    CONSTRAINT ""PK_rce_imports_log"" PRIMARY KEY (id),
    CONSTRAINT ck_rce_imports_log_sha256_len CHECK (octet_length(raw_sha256) = 32),
    CONSTRAINT ""FK_rce_imports_log_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE,
    CONSTRAINT ""FK_rce_imports_log_sire_jobs_sire_job_id"" FOREIGN KEY (sire_job_id) REFERENCES garbebex_core.sire_jobs (id) ON DELETE RESTRICT
);
CREATE INDEX ix_rce_imports_log_empresa_periodo ON garbebex_core.rce_imports_log (empresa_id, per_tributario);
CREATE INDEX ""IX_rce_imports_log_sire_job_id"" ON garbebex_core.rce_imports_log (sire_job_id);

CREATE TABLE garbebex_core.rce_records (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    import_id uuid NOT NULL,
    per_tributario text NOT NULL,
    numero_comprobante text NOT NULL,
    fecha_emision date NOT NULL,
    ruc_emisor text NOT NULL,
    razon_social_emisor text,
    tipo_comprobante text NOT NULL,
    moneda text NOT NULL,
    tipo_cambio numeric(12,6),
    base_imponible_gravada numeric(15,2),
    igv numeric(15,2),
    isc numeric(15,2),
    total numeric(15,2),
    created_at timestamp with time zone NOT NULL DEFAULT (now()),
    raw_line text NOT NULL,
    CONSTRAINT ""PK_rce_records"" PRIMARY KEY (id),
    CONSTRAINT ""FK_rce_records_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE,
    CONSTRAINT ""FK_rce_records_rce_imports_log_import_id"" FOREIGN KEY (import_id) REFERENCES garbebex_core.rce_imports_log (id) ON DELETE CASCADE
);
CREATE INDEX ""IX_rce_records_import_id"" ON garbebex_core.rce_records (import_id);
CREATE UNIQUE INDEX uq_rce_records ON garbebex_core.rce_records (empresa_id, per_tributario, numero_comprobante);

CREATE TABLE garbebex_core.rvie_imports_log (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    sire_job_id uuid NOT NULL,
    per_tributario text NOT NULL,
    total_lines integer NOT NULL,
    parsed_ok integer NOT NULL,
    parse_errors integer NOT NULL,
    raw_sha256 bytea NOT NULL,
    imported_at timestamp with time zone NOT NULL DEFAULT (now()),
    imported_by uuid,
    CONSTRAINT ""PK_rvie_imports_log"" PRIMARY KEY (id),
    CONSTRAINT ck_rvie_imports_log_sha256_len CHECK (octet_length(raw_sha256) = 32),
    CONSTRAINT ""FK_rvie_imports_log_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE,
    CONSTRAINT ""FK_rvie_imports_log_sire_jobs_sire_job_id"" FOREIGN KEY (sire_job_id) REFERENCES garbebex_core.sire_jobs (id) ON DELETE RESTRICT
);
CREATE INDEX ix_rvie_imports_log_empresa_periodo ON garbebex_core.rvie_imports_log (empresa_id, per_tributario);
CREATE INDEX ""IX_rvie_imports_log_sire_job_id"" ON garbebex_core.rvie_imports_log (sire_job_id);

CREATE TABLE garbebex_core.rvie_records (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    import_id uuid NOT NULL,
    per_tributario text NOT NULL,
    numero_comprobante text NOT NULL,
    fecha_emision date NOT NULL,
    tipo_comprobante text NOT NULL,
    ruc_cliente text,
    razon_social_cliente text,
    moneda text NOT NULL,
    tipo_cambio numeric(12,6),
    base_imponible_gravada numeric(15,2),
    base_imponible_exonerada numeric(15,2),
    base_imponible_inafecta numeric(15,2),
    igv numeric(15,2),
    total numeric(15,2),
    created_at timestamp with time zone NOT NULL DEFAULT (now()),
    raw_line text NOT NULL,
    CONSTRAINT ""PK_rvie_records"" PRIMARY KEY (id),
    CONSTRAINT ""FK_rvie_records_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE,
    CONSTRAINT ""FK_rvie_records_rvie_imports_log_import_id"" FOREIGN KEY (import_id) REFERENCES garbebex_core.rvie_imports_log (id) ON DELETE CASCADE
);
CREATE INDEX ""IX_rvie_records_import_id"" ON garbebex_core.rvie_records (import_id);
CREATE UNIQUE INDEX uq_rvie_records ON garbebex_core.rvie_records (empresa_id, per_tributario, numero_comprobante);

CREATE TABLE garbebex_core.cce_jobs (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    periodo_inicio date NOT NULL,
    periodo_fin date NOT NULL,
    estado text NOT NULL DEFAULT 'QUEUED',
    last_page_completed integer NOT NULL DEFAULT 0,
    total_pages_estimated integer,
    comprobantes_descargados integer NOT NULL DEFAULT 0,
    fail_count integer NOT NULL DEFAULT 0,
    last_error text,
    cce_session_token text,
    cce_session_expires_at timestamp with time zone,
    cce_session_audience text,
    cce_f5_cookies jsonb,
    cce_ticket_id text,
    cce_ticket_email_received_at timestamp with time zone,
    created_at timestamp with time zone NOT NULL DEFAULT (now()),
    updated_at timestamp with time zone NOT NULL DEFAULT (now()),
    created_by uuid,
    xml_ingested_at timestamp with time zone,
    xml_ingest_pending boolean NOT NULL DEFAULT TRUE,
    CONSTRAINT ""PK_cce_jobs"" PRIMARY KEY (id),
    CONSTRAINT ck_cce_jobs_estado CHECK (estado IN ('QUEUED','LOGIN_OK','PAGING','TICKET_REQUESTED','TICKET_READY','DOWNLOAD_READY','COMPLETED','FAILED','FAILED_CAPTCHA','FAILED_DATA_UPDATE_REQUIRED','FAILED_GIVE_UP','CANCELLED')),
    CONSTRAINT ck_cce_jobs_fail_count CHECK (fail_count >= 0 AND fail_count <= 10),
    CONSTRAINT ck_cce_jobs_periodo CHECK (periodo_inicio <= periodo_fin),
    CONSTRAINT ""FK_cce_jobs_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE
);
CREATE INDEX ix_cce_jobs_estado_updated ON garbebex_core.cce_jobs (estado, updated_at);
CREATE UNIQUE INDEX uq_cce_jobs_periodo ON garbebex_core.cce_jobs (empresa_id, periodo_inicio, periodo_fin);

CREATE TABLE garbebex_core.cce_imports_log (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    cce_job_id uuid NOT NULL,
    total_zips_descargados integer NOT NULL,
    total_xmls_validos integer NOT NULL DEFAULT 0,
    total_xmls_rechazados integer NOT NULL DEFAULT 0,
    imported_at timestamp with time zone NOT NULL DEFAULT (now()),
    imported_by uuid,
    CONSTRAINT ""PK_cce_imports_log"" PRIMARY KEY (id),
    CONSTRAINT ""FK_cce_imports_log_cce_jobs_cce_job_id"" FOREIGN KEY (cce_job_id) REFERENCES garbebex_core.cce_jobs (id) ON DELETE RESTRICT,
    CONSTRAINT ""FK_cce_imports_log_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE
);
CREATE INDEX ""IX_cce_imports_log_cce_job_id"" ON garbebex_core.cce_imports_log (cce_job_id);
CREATE INDEX ix_cce_imports_log_empresa_imported ON garbebex_core.cce_imports_log (empresa_id, imported_at);

CREATE TABLE garbebex_core.sunat_notifications (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    numero_notif text NOT NULL,
    fecha_emision timestamp with time zone NOT NULL,
    tipo text NOT NULL,
    asunto text NOT NULL,
    descripcion text,
    pdf_url text,
    pdf_blob_id uuid,
    raw_html_sha256 bytea NOT NULL,
    detected_at timestamp with time zone NOT NULL DEFAULT (now()),
    read_at timestamp with time zone,
    deadline_at timestamp with time zone,
    CONSTRAINT ""PK_sunat_notifications"" PRIMARY KEY (id),
    CONSTRAINT ck_sunat_notifications_sha256_len CHECK (octet_length(raw_html_sha256) = 32),
    CONSTRAINT ""FK_sunat_notifications_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE
);
CREATE INDEX ix_sunat_notifications_empresa_detected ON garbebex_core.sunat_notifications (empresa_id, detected_at);
CREATE UNIQUE INDEX uq_sunat_notifications ON garbebex_core.sunat_notifications (empresa_id, numero_notif);

CREATE TABLE garbebex_core.sunafil_registros (
    id uuid NOT NULL DEFAULT (gen_random_uuid()),
    empresa_id uuid NOT NULL,
    tipo_registro text NOT NULL,
    estado text NOT NULL,
    ultima_actualizacion timestamp with time zone,
    raw_html_sha256 bytea NOT NULL,
    detected_at timestamp with time zone NOT NULL DEFAULT (now()),
    per_tributario text,
    CONSTRAINT ""PK_sunafil_registros"" PRIMARY KEY (id),
    CONSTRAINT ck_sunafil_registros_sha256_len CHECK (octet_length(raw_html_sha256) = 32),
    CONSTRAINT ""FK_sunafil_registros_empresas_empresa_id"" FOREIGN KEY (empresa_id) REFERENCES garbebex_core.empresas (id) ON DELETE CASCADE
);
CREATE INDEX ""IX_sunafil_registros_empresa_id"" ON garbebex_core.sunafil_registros (empresa_id);

-- Challenges de unlock: se escriben desde endpoints anónimos bajo el scope del system user.
ALTER TABLE garbebex_core.vault_unlock_challenges ENABLE ROW LEVEL SECURITY;
ALTER TABLE garbebex_core.vault_unlock_challenges FORCE ROW LEVEL SECURITY;
CREATE POLICY vault_unlock_challenges_principal ON garbebex_core.vault_unlock_challenges
    AS PERMISSIVE FOR ALL
    USING (garbebex_core.current_user_id() IS NOT NULL)
    WITH CHECK (garbebex_core.current_user_id() IS NOT NULL);
");

            // Row-level security por empresa_id (owner ve todo), igual que xml_documents.
            migrationBuilder.Sql($@"
DO $$
DECLARE t text;
BEGIN
    FOREACH t IN ARRAY ARRAY[{ScopedTables}] LOOP
        EXECUTE format('ALTER TABLE garbebex_core.%I ENABLE ROW LEVEL SECURITY', t);
        EXECUTE format('ALTER TABLE garbebex_core.%I FORCE ROW LEVEL SECURITY', t);
        EXECUTE format('CREATE POLICY %I ON garbebex_core.%I AS PERMISSIVE FOR ALL
            USING (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())
            WITH CHECK (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())', t || '_scope', t);
    END LOOP;
END $$;
");
        }

        /// <summary>
        /// Undoes Up in reverse order: the new tables go first, then the sol_credentials checks and
        /// columns, then the user_empresa_access constraints. Dropping a table also drops its
        /// indexes and row-level-security policies, so the policies created by the DO loop need no
        /// separate cleanup. Data in the new tables and in the API-client columns is lost, and
        /// re-running Up recreates them empty. The constraints come off user_empresa_access, but
        /// that table and its rows stay, as do sol_credentials rows without their client columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // All ten tables go in a single DROP TABLE statement. PostgreSQL removes tables that
            // reference each other together, so records, import logs and jobs need no foreign-key
            // ordering here. No CASCADE is given, so the statement fails if any table outside this
            // list still references one of them. In that case the rest of this batch does not run
            // either.
            migrationBuilder.Sql(@"
DROP TABLE garbebex_core.sunafil_registros, garbebex_core.sunat_notifications, garbebex_core.cce_imports_log,
    garbebex_core.cce_jobs, garbebex_core.rvie_records, garbebex_core.rvie_imports_log, garbebex_core.rce_records,
    garbebex_core.rce_imports_log, garbebex_core.sire_jobs, garbebex_core.vault_unlock_challenges;
ALTER TABLE garbebex_core.sol_credentials
    DROP CONSTRAINT ck_sol_credentials_cliente_api_consistency,
    DROP CONSTRAINT ck_sol_credentials_client_secret_tag_len,
    DROP CONSTRAINT ck_sol_credentials_client_secret_iv_len,
    DROP COLUMN cliente_api_generado_en, DROP COLUMN client_secret_auth_tag, DROP COLUMN client_secret_iv,
    DROP COLUMN client_secret_cifrado, DROP COLUMN client_id;
ALTER TABLE garbebex_core.user_empresa_access
    DROP CONSTRAINT ""FK_user_empresa_access_users_user_id"",
    DROP CONSTRAINT ""FK_user_empresa_access_empresas_empresa_id"",
    DROP CONSTRAINT ck_user_empresa_access_role;
");
        }
    }
}
