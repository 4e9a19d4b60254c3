/*
 * Creates two tables in the garbebex_core schema. xml_documents holds one row per ingested XML
 * payload, with its hash, fields read from the document, stored file path and signature check
 * result. xml_events is a per-empresa event log whose rows carry 32-byte prev_hash and curr_hash
 * values and may point to a document. xml_documents is created first because the xml_events
 * foreign key references it, and the indexes follow once both tables exist. Raw SQL then enables
 * and forces row-level security on both tables, so the empresas and cce_jobs tables and the two
 * scope functions named in the policies must already exist when this runs.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GarbebexDbContext))]
    [Migration("20260607215557_0029_XmlDocuments")]
    public partial class _0029_XmlDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // id, ingested_at and has_cdr get database defaults, so inserts may omit them.
            // monto_total as numeric(15,2) holds up to 13 integer digits and 2 decimals:
            // 1234567890123.45 fits, and PostgreSQL rounds extra fraction digits to two.
            // payload_text may be null while sha256_payload may not, so every row keeps a hash
            // even without stored text.
            migrationBuilder.CreateTable(
                name: "xml_documents",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                    empresa_id = table.Column<Guid>(type: "uuid", nullable: false),
                    cce_job_id = table.Column<Guid>(type: "uuid", nullable: true),
                    fuente = table.Column<string>(type: "text", nullable: false),
                    sha256_payload = table.Column<byte[]>(type: "bytea", nullable: false),
                    payload_text = table.Column<string>(type: "text", nullable: true),
                    has_cdr = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    tipo_comprobante = table.Column<string>(type: "text", nullable: false),
                    serie = table.Column<string>(type: "text", nullable: false),
                    numero = table.Column<int>(type: "integer", nullable: false),
                    fecha_emision = table.Column<DateOnly>(type: "date", nullable: false),
                    ruc_emisor = table.Column<string>(type: "text", nullable: false),
                    razon_social_emisor = table.Column<string>(type: "text", nullable: true),
                    ruc_receptor = table.Column<string>(type: "text", nullable: true),
                    documento_receptor = table.Column<string>(type: "text", nullable: true),
                    moneda = table.Column<string>(type: "text", nullable: false),
                    monto_total = table.Column<decimal>(type: "numeric(15,2)", nullable: false),
                    filesystem_path = table.Column<string>(type: "text", nullable: false),
                    signature_status = table.Column<string>(type: "text", nullable: false),
                    cert_serial = table.Column<string>(type: "text", nullable: true),
                    cert_issuer = table.Column<string>(type: "text", nullable: true),
                    cert_not_after = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ingested_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    ingested_by = table.Column<Guid>(type: "uuid", nullable: true),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_xml_documents", x => x.id);
                    // Only these two exact, case-sensitive strings pass. Any other fuente value
                    // makes the insert fail.
                    table.CheckConstraint("ck_xml_documents_fuente", "fuente IN ('CCE','DROP_FOLDER')");
                    // Requires the raw 32-byte SHA-256 digest. A 64-character hex string stored as
                    // bytes has octet_length 64 and is rejected.
                    table.CheckConstraint("ck_xml_documents_sha256_len", "octet_length(sha256_payload) = 32");
                    // signature_status is limited to these three values. Code writing the column
                    // must use exactly these spellings.
                    table.CheckConstraint("ck_xml_documents_signature_status", "signature_status IN ('VALID','INVALID','UNVERIFIED')");
                    // Deleting a cce_jobs row keeps its documents and sets their cce_job_id to
                    // null. The column is nullable, so documents without a job are allowed from
                    // the start.
                    table.ForeignKey(
                        name: "FK_xml_documents_cce_jobs_cce_job_id",
                        column: x => x.cce_job_id,
                        principalSchema: "garbebex_core",
                        principalTable: "cce_jobs",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting an empresa deletes all its documents. Its events go through their
                    // own cascade key below.
                    table.ForeignKey(
                        name: "FK_xml_documents_empresas_empresa_id",
                        column: x => x.empresa_id,
                        principalSchema: "garbebex_core",
                        principalTable: "empresas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // metadata is jsonb and non-null, so writers must send valid JSON, at least something
            // like '{}'. Malformed JSON is rejected by PostgreSQL on insert.
            migrationBuilder.CreateTable(
                name: "xml_events",
                schema: "garbebex_core",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                    empresa_id = table.Column<Guid>(type: "uuid", nullable: false),
                    xml_document_id = table.Column<Guid>(type: "uuid", nullable: true),
                    event_type = table.Column<string>(type: "text", nullable: false),
                    metadata = table.Column<string>(type: "jsonb", nullable: false),
                    prev_hash = table.Column<byte[]>(type: "bytea", nullable: false),
                    curr_hash = table.Column<byte[]>(type: "bytea", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    created_by = table.Column<Guid>(type: "uuid", nullable: true),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_xml_events", x => x.id);
                    // Only these six event types are accepted. Writing a new type needs this
                    // constraint replaced in a later migration.
                    table.CheckConstraint("ck_xml_events_event_type", "event_type IN ('INGEST_OK','INGEST_DUPLICATE','REJECT_INVALID_SIGNATURE','REJECT_INVALID_UBL','REJECT_CERT_UNTRUSTED','STAGING_CLEANED')");
                    // Both hashes must be exactly 32 bytes. Because prev_hash is also non-null,
                    // the first event of an empresa still needs a 32-byte prev_hash value.
                    table.CheckConstraint("ck_xml_events_hash_len", "octet_length(curr_hash) = 32 AND octet_length(prev_hash) = 32");
                    table.ForeignKey(
                        name: "FK_xml_events_empresas_empresa_id",
                        column: x => x.empresa_id,
                        principalSchema: "garbebex_core",
                        principalTable: "empresas",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a document keeps its events and nulls xml_document_id. The log
                    // outlives the documents it mentions, but the curr_hash and prev_hash bytes
                    // are not touched by that update.
                    table.ForeignKey(
                        name: "FK_xml_events_xml_documents_xml_document_id",
                        column: x => x.xml_document_id,
                        principalSchema: "garbebex_core",
                        principalTable: "xml_documents",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // PostgreSQL does not index foreign key columns by itself. This index serves joins on
            // cce_job_id and the SET NULL lookups when a job is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_xml_documents_cce_job_id",
                schema: "garbebex_core",
                table: "xml_documents",
                column: "cce_job_id");

            // Ascending empresa_id with descending fecha_emision matches listing one empresa's
            // documents newest first.
            migrationBuilder.CreateIndex(
                name: "ix_xml_documents_empresa_fecha",
                schema: "garbebex_core",
                table: "xml_documents",
                columns: new[] { "empresa_id", "fecha_emision" },
                descending: new[] { false, true });

            migrationBuilder.CreateIndex(
                name: "ix_xml_documents_empresa_ruc_emisor",
                schema: "garbebex_core",
                table: "xml_documents",
                columns: new[] { "empresa_id", "ruc_emisor" });

            // This index is not unique, so the same tipo_comprobante, serie and numero may appear
            // more than once for an empresa. Uniqueness is enforced only on the payload hash.
            migrationBuilder.CreateIndex(
                name: "ix_xml_documents_empresa_tipo_serie_numero",
                schema: "garbebex_core",
                table: "xml_documents",
                columns: new[] { "empresa_id", "tipo_comprobante", "serie", "numero" });

            // Identical payload bytes can be stored once per empresa. A second insert with the
            // same empresa_id and sha256_payload fails with a unique violation, while another
            // empresa may store the same hash.
            migrationBuilder.CreateIndex(
                name: "uq_xml_documents_hash",
                schema: "garbebex_core",
                table: "xml_documents",
                columns: new[] { "empresa_id", "sha256_payload" },
                unique: true);

            // Serves reading one empresa's events newest first by created_at.
            migrationBuilder.CreateIndex(
                name: "ix_xml_events_empresa_created",
                schema: "garbebex_core",
                table: "xml_events",
                columns: new[] { "empresa_id", "created_at" },
                descending: new[] { false, true });

            // Indexes the foreign key so deleting a document can find its events quickly when
            // nulling xml_document_id.
            migrationBuilder.CreateIndex(
                name: "IX_xml_events_xml_document_id",
                schema: "garbebex_core",
                table: "xml_events",
                column: "xml_document_id");

            // Row-level security por empresa_id.
            // Owner ve todo.
            migrationBuilder.Sql(
                """
                ALTER TABLE garbebex_core.xml_documents ENABLE ROW LEVEL SECURITY;
                ALTER TABLE garbebex_core.xml_documents FORCE ROW LEVEL SECURITY;

                CREATE POLICY xml_documents_scope ON garbebex_core.xml_documents
                    AS PERMISSIVE FOR ALL
                    USING (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())
                    WITH CHECK (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner());

                ALTER TABLE garbebex_core.xml_events ENABLE ROW LEVEL SECURITY;
                ALTER TABLE garbebex_core.xml_events FORCE ROW LEVEL SECURITY;

                CREATE POLICY xml_events_scope ON garbebex_core.xml_events
                    AS PERMISSIVE FOR ALL
                    USING (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner())
                    WITH CHECK (empresa_id = ANY (garbebex_core.current_user_empresa_scope()) OR garbebex_core.is_owner());
                """);
        }
    }
}
