/*
 * Builds the EF Core model for the PostgreSQL database. For each entity it sets table names,
 * column types, server-side defaults, check constraints, indexes and foreign keys with their
 * delete behavior. OnModelCreating configures the entities one block at a time, and the two
 * import-log tables share MapImportLog. A final pass renames every column that still carries its
 * property's name to snake_case. Every check constraint, index filter and computed column here is
 * written in snake_case, so it relies on that pass. Defaults such as now() and gen_random_uuid()
 * let the database fill timestamps and keys that an insert leaves unset.
 */
using System.Net;
using System.Text.RegularExpressions;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Sunat;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Garbebex.Infrastructure.Persistence;

/// <summary>
/// Mapping del modelo: schema <see cref="SchemaName"/>, tablas y columnas snake_case, roles como
/// texto en mayúsculas. Debe coincidir con las migraciones y el model snapshot.
/// </summary>
public sealed partial class GarbebexDbContext
{
    /// <summary>
    /// Money columns keep two decimals and at most 13 digits before the point. PostgreSQL rounds
    /// extra decimals on write, so 10.005 is stored as 10.01.
    /// </summary>
    private const string Money = "numeric(15,2)";
    private const string Now = "now()";
    private const string NewUuid = "gen_random_uuid()";
    /// <summary>
    /// Shared by users and user_empresa_access. Role is stored as text through
    /// HasConversion&lt;string&gt;, so the text it converts to must be exactly one of these four
    /// values, or the insert fails.
    /// </summary>
    private const string UserRoles = "role IN ('OWNER','ACCOUNTANT','AUXILIARY','SUNAT_AUDITOR')";

    /// <summary>IP como texto en la entidad, inet en la columna.</summary>
    private static readonly ValueConverter<string, IPAddress> InetConverter =
        new(v => IPAddress.Parse(v), v => v.ToString());

    /// <summary>
    /// Every entity block adds to the same modelBuilder. The snake_case pass runs last so it sees
    /// every property, including those added by MapImportLog.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // All tables below go into this schema, since no mapping names a schema of its own.
        modelBuilder.HasDefaultSchema(SchemaName);

        modelBuilder.Entity<User>(b =>
        {
            b.ToTable("users", t => t.HasCheckConstraint("ck_users_role", UserRoles));
            // This is a stored generated column that the database fills from email. Its unique
            // index makes two emails that differ only in letter case collide.
            b.Property(x => x.EmailNormalized).HasComputedColumnSql("LOWER(email)", stored: true);
            // The explicit name is needed here. The final snake_case pass would split the O from
            // Auth with its second pattern and produce o_auth_provider and o_auth_subject.
            b.Property(x => x.OAuthProvider).HasColumnName("oauth_provider");
            b.Property(x => x.OAuthSubject).HasColumnName("oauth_subject");
            b.Property(x => x.Role).HasConversion<string>();
            b.HasIndex(x => x.Email).IsUnique();
            b.HasIndex(x => x.EmailNormalized).IsUnique();
        });

        modelBuilder.Entity<Session>(b =>
        {
            b.ToTable("sessions", t => t.HasCheckConstraint("ck_sessions_device_kind", "device_kind IS NULL OR device_kind IN ('desktop','mobile','web')"));
            b.HasIndex(x => x.ExpiresAt);
            // Deleting a user deletes that user's sessions. The same cascade applies to mobile
            // devices and auth challenges below.
            b.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MobileDevice>(b =>
        {
            b.ToTable("mobile_devices", t => t.HasCheckConstraint("ck_mobile_devices_platform", "platform IN ('ios','android')"));
            b.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SystemInfoEntry>(b =>
        {
            b.ToTable("system_info");
            b.HasKey(x => x.Key);
            // The key is a free string of up to 64 characters, with no generated value. Each key
            // holds one row.
            b.Property(x => x.Key).HasMaxLength(64);
            b.Property(x => x.Value).HasMaxLength(1024);
        });

        modelBuilder.Entity<StudyInfo>(b =>
        {
            // Singleton row. The check allows only id 1, and ValueGeneratedNever means the code
            // must set Id to 1 itself.
            b.ToTable("study_info", t => t.HasCheckConstraint("ck_study_info_singleton", "id = 1"));
            b.Property(x => x.Id).ValueGeneratedNever();
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
        });

        modelBuilder.Entity<License>(b =>
        {
            b.ToTable("licenses", t => t.HasCheckConstraint("ck_licenses_status", "status IN ('active','renewed','expired')"));
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => x.Jti).IsUnique();
            // Partial index that covers only rows whose status is active. Renewed and expired
            // licenses stay out of it.
            b.HasIndex(x => x.Status).HasDatabaseName("ix_licenses_status_active").HasFilter("status = 'active'");
        });

        modelBuilder.Entity<AuthChallenge>(b =>
        {
            b.ToTable("auth_challenges", t => t.HasCheckConstraint("ck_auth_challenges_operation", "operation IN ('CERRAR_PERIODO','DECLARAR_SUNAT','APROBAR_USUARIO','CAMBIO_PASSWORD','DESCARGA_BD')"));
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            // The text property maps to a jsonb column named detail, so PostgreSQL rejects a value
            // that is not valid JSON.
            b.Property(x => x.DetailJson).HasColumnName("detail").HasColumnType("jsonb");
            b.HasIndex(x => x.ExpiresAt).HasDatabaseName("ix_auth_challenges_expires_at");
            b.HasIndex(x => new { x.UserId, x.ExpiresAt }).HasDatabaseName("ix_auth_challenges_user_expires");
            b.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<AuthEvent>(b =>
        {
            b.ToTable("auth_events");
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            // The entity keeps the IP as a string. InetConverter parses it when saving, and
            // IPAddress.Parse throws on text that is not an IPv4 or IPv6 address.
            b.Property(x => x.IpAddress).HasColumnType("inet").HasConversion(InetConverter);
            b.Property(x => x.PayloadJson).HasColumnName("payload").HasColumnType("jsonb");
            b.HasIndex(x => x.CreatedAt).HasDatabaseName("ix_auth_events_created_at");
            b.HasIndex(x => x.EmpresaId).HasDatabaseName("ix_auth_events_empresa_id");
            b.HasIndex(x => new { x.EventType, x.CreatedAt }).HasDatabaseName("ix_auth_events_event_type_created_at");
            b.HasIndex(x => new { x.UserId, x.CreatedAt }).HasDatabaseName("ix_auth_events_user_id_created_at");
        });

        modelBuilder.Entity<Empresa>(b =>
        {
            // The regex requires exactly eleven digits, which agrees with HasMaxLength(11) below.
            // Letters, spaces and ten-digit values are rejected.
            b.ToTable("empresas", t => t.HasCheckConstraint("ck_empresas_ruc", "ruc ~ '^[0-9]{11}$'"));
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.Ruc).HasMaxLength(11);
            b.Property(x => x.CoeficienteRenta).HasColumnType("numeric(8,4)");
            b.HasIndex(x => x.OwnerUserId).HasDatabaseName("ix_empresas_owner_user_id");
            b.HasIndex(x => x.Ruc).IsUnique().HasDatabaseName("ix_empresas_ruc");
            // Restrict means a user who owns an empresa cannot be deleted while that empresa
            // exists.
            b.HasOne<User>().WithMany().HasForeignKey(x => x.OwnerUserId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<UserEmpresaAccess>(b =>
        {
            b.ToTable("user_empresa_access", t => t.HasCheckConstraint("ck_user_empresa_access_role", UserRoles));
            // Composite key, so there is at most one access row per user and empresa. A second
            // grant for the same pair is a key conflict.
            b.HasKey(x => new { x.UserId, x.EmpresaId });
            b.Property(x => x.Role).HasConversion<string>();
            b.Property(x => x.ValidFrom).HasDefaultValueSql(Now);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => x.UserId).HasDatabaseName("ix_user_empresa_access_user_id");
            // Access rows go away with either their empresa or their user.
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SolCredential>(b =>
        {
            b.ToTable("sol_credentials", t =>
            {
                t.HasCheckConstraint("ck_sol_credentials_ruc", "ruc ~ '^[0-9]{11}$'");
                // Each of iv and auth_tag may be null, but when present it must be exactly 12
                // bytes and 16 bytes respectively. The client-secret pair follows the same sizes.
                t.HasCheckConstraint("ck_sol_credentials_iv_len", "iv IS NULL OR octet_length(iv) = 12");
                t.HasCheckConstraint("ck_sol_credentials_tag_len", "auth_tag IS NULL OR octet_length(auth_tag) = 16");
                t.HasCheckConstraint("ck_sol_credentials_client_secret_iv_len", "client_secret_iv IS NULL OR octet_length(client_secret_iv) = 12");
                t.HasCheckConstraint("ck_sol_credentials_client_secret_tag_len", "client_secret_auth_tag IS NULL OR octet_length(client_secret_auth_tag) = 16");
                // The four cliente API columns come as a set: either all four are null or all four
                // are non-null. A write that fills only some of them is rejected.
                t.HasCheckConstraint("ck_sol_credentials_cliente_api_consistency", "(client_id IS NULL AND client_secret_cifrado IS NULL AND client_secret_iv IS NULL AND client_secret_auth_tag IS NULL) OR (client_id IS NOT NULL AND client_secret_cifrado IS NOT NULL AND client_secret_iv IS NOT NULL AND client_secret_auth_tag IS NOT NULL)");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.Ruc).HasMaxLength(11);
            // When KekVersion is left at 0 on insert, the row gets 1 from the database.
            b.Property(x => x.KekVersion).HasDefaultValue(1);
            // Unique only among rows with a null deleted_at. This allows at most one live
            // credential per empresa, and soft-deleted rows never block a new one.
            b.HasIndex(x => x.EmpresaId).IsUnique().HasDatabaseName("ix_sol_credentials_empresa_active").HasFilter("deleted_at IS NULL");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SolEvent>(b =>
        {
            // Inserting an event type outside this list fails the insert. The same list has to be
            // extended in the constraint before new types are logged.
            b.ToTable("sol_events", t => t.HasCheckConstraint("ck_sol_events_event_type", "event_type IN ('VAULT_INITIALIZED','VAULT_RESEALED','VAULT_LOCKED','VAULT_UNLOCKED','VAULT_KEK_DERIVED','VAULT_TPM_SEAL_OK','VAULT_TPM_SEAL_FAILED','VAULT_TPM_UNSEAL_OK','VAULT_TPM_UNSEAL_FAILED','VAULT_UNLOCK_CHALLENGE_ISSUED','VAULT_UNLOCK_VERIFY_REJECTED','SOL_STORED','SOL_USED','SOL_ROTATED','SOL_DELETED','EMPRESA_CREATED','EMPRESA_DELETED','USER_EMPRESA_GRANTED','USER_EMPRESA_REVOKED','CLIENTE_API_CREATED','CLIENTE_API_REUSED','CLIENTE_API_FAILED','IMPORT_RCE_OK','IMPORT_RCE_FAIL','IMPORT_RVIE_OK','IMPORT_RVIE_FAIL','IMPORT_CCE_OK','IMPORT_CCE_FAIL','IMPORT_CCE_GIVE_UP','RCE_RECORD_PATCHED','RVIE_RECORD_PATCHED','NOTIFICATION_READ')"));
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.Operation).IsRequired(false);
            b.Property(x => x.PayloadJson).HasColumnName("payload").HasColumnType("jsonb");
            b.HasIndex(x => x.CreatedAt).HasDatabaseName("ix_sol_events_created_at");
            b.HasIndex(x => new { x.EmpresaId, x.CreatedAt }).HasDatabaseName("ix_sol_events_empresa_created");
            b.HasIndex(x => new { x.EventType, x.CreatedAt }).HasDatabaseName("ix_sol_events_event_type_created");
            // SetNull keeps the audit rows when their empresa or user is deleted and only clears
            // the reference.
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.SetNull);
            b.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<VaultConfig>(b =>
        {
            b.ToTable("vault_config", t =>
            {
                // The check fixes id to a single value, which is also the column default, so the
                // table can hold one row at most.
                t.HasCheckConstraint("ck_vault_config_singleton", "id = '00000000-0000-0000-0000-000000000000'::uuid");
                t.HasCheckConstraint("ck_vault_config_kek_salt_len", "kek_salt IS NULL OR octet_length(kek_salt) = 32");
                t.HasCheckConstraint("ck_vault_config_recovery_salt_len", "recovery_salt IS NULL OR octet_length(recovery_salt) = 32");
                t.HasCheckConstraint("ck_vault_config_recovery_iv_len", "recovery_kek_iv IS NULL OR octet_length(recovery_kek_iv) = 12");
                t.HasCheckConstraint("ck_vault_config_recovery_tag_len", "recovery_kek_tag IS NULL OR octet_length(recovery_kek_tag) = 16");
                // Recovery material is all-or-nothing: the five recovery columns are either all
                // null or all set.
                t.HasCheckConstraint("ck_vault_config_recovery_all_or_none", "(recovery_passphrase_hash IS NULL AND recovery_salt IS NULL AND recovery_kek_blob IS NULL AND recovery_kek_iv IS NULL AND recovery_kek_tag IS NULL) OR (recovery_passphrase_hash IS NOT NULL AND recovery_salt IS NOT NULL AND recovery_kek_blob IS NOT NULL AND recovery_kek_iv IS NOT NULL AND recovery_kek_tag IS NOT NULL)");
            });
            b.Property(x => x.Id).ValueGeneratedNever().HasDefaultValueSql("'00000000-0000-0000-0000-000000000000'::uuid");
            // EF Core leaves a null HkdfInfo out of the insert, so the database writes this
            // default.
            b.Property(x => x.HkdfInfo).HasDefaultValue("garbebex-sol-vault-v1");
            b.Property(x => x.KekVersion).HasDefaultValue(1);
            b.Property(x => x.PcrBaselineJson).HasColumnName("pcr_baseline").HasColumnType("jsonb");
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
        });

        modelBuilder.Entity<FiscalizacionLogEntry>(b =>
        {
            b.ToTable("fiscalizacion_log");
            b.Property(x => x.DetalleJson).HasColumnName("detalle").HasColumnType("jsonb");
            b.Property(x => x.IpOrigen).HasColumnType("inet").HasConversion(InetConverter);
            b.Property(x => x.OcurridoEn).HasDefaultValueSql(Now);
            b.HasIndex(x => x.OcurridoEn).HasDatabaseName("ix_fiscalizacion_log_ocurrido_en");
            b.HasIndex(x => x.PerfilId).HasDatabaseName("ix_fiscalizacion_log_perfil");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<VaultUnlockChallenge>(b =>
        {
            b.ToTable("vault_unlock_challenges", t =>
            {
                // Each challenge nonce must be exactly 32 bytes. Status must be one of the four
                // listed values.
                t.HasCheckConstraint("ck_vault_unlock_challenges_nonce_len", "octet_length(challenge_nonce) = 32");
                t.HasCheckConstraint("ck_vault_unlock_challenges_status", "status IN ('PENDING','VERIFIED','EXPIRED','REJECTED')");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => new { x.DeviceId, x.Status }).HasDatabaseName("ix_vault_unlock_challenges_device_status");
            // Challenges go with their device, so deleting a mobile device deletes its challenges.
            b.HasOne<MobileDevice>().WithMany().HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SireJob>(b =>
        {
            b.ToTable("sire_jobs", t =>
            {
                // Only the two listed book codes are accepted. Any other cod_libro fails the
                // insert.
                t.HasCheckConstraint("ck_sire_jobs_cod_libro", "cod_libro IN ('080000','140000')");
                // fail_count stays between 0 and 10. An update that pushes it to 11 is rejected by
                // the database.
                t.HasCheckConstraint("ck_sire_jobs_fail_count", "fail_count >= 0 AND fail_count <= 10");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            // A new job that leaves CodEstadoProceso unset gets the code 01 from the database.
            b.Property(x => x.CodEstadoProceso).HasDefaultValue("01");
            b.Property(x => x.FailCount).HasDefaultValue(0);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => new { x.CodEstadoProceso, x.UpdatedAt }).HasDatabaseName("ix_sire_jobs_estado_updated");
            // A ticket number can appear only once per empresa. Registering the same ticket twice
            // conflicts.
            b.HasIndex(x => new { x.EmpresaId, x.NumTicket }).IsUnique().HasDatabaseName("uq_sire_jobs_ticket");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        // Both logs are mapped by the same helper, so a change there affects both tables.
        modelBuilder.Entity<RceImportLog>(b => MapImportLog(b, "rce_imports_log"));
        modelBuilder.Entity<RvieImportLog>(b => MapImportLog(b, "rvie_imports_log"));

        modelBuilder.Entity<RceRecord>(b =>
        {
            b.ToTable("rce_records");
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.TipoCambio).HasColumnType("numeric(12,6)");
            // Money is applied by property name. nameof keeps these names checked by the compiler.
            foreach (var p in new[] { nameof(RceRecord.BaseImponibleGravada), nameof(RceRecord.Igv), nameof(RceRecord.IgvDgng), nameof(RceRecord.IgvDng), nameof(RceRecord.Isc), nameof(RceRecord.Total) })
                b.Property(p).HasColumnType(Money);
            b.Property(x => x.ExcluidoCredito).HasDefaultValue(false);
            // One record per empresa, tax period and comprobante number. Importing the same
            // comprobante again for the same period conflicts instead of adding a second row.
            b.HasIndex(x => new { x.EmpresaId, x.PerTributario, x.NumeroComprobante }).IsUnique().HasDatabaseName("uq_rce_records");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            // Deleting an import log deletes the records it brought in.
            b.HasOne<RceImportLog>().WithMany().HasForeignKey(x => x.ImportId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RvieRecord>(b =>
        {
            b.ToTable("rvie_records");
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.TipoCambio).HasColumnType("numeric(12,6)");
            foreach (var p in new[] { nameof(RvieRecord.BaseImponibleGravada), nameof(RvieRecord.BaseImponibleExonerada), nameof(RvieRecord.BaseImponibleInafecta), nameof(RvieRecord.Igv), nameof(RvieRecord.Total) })
                b.Property(p).HasColumnType(Money);
            // Same uniqueness rule as rce_records, applied to sales records.
            b.HasIndex(x => new { x.EmpresaId, x.PerTributario, x.NumeroComprobante }).IsUnique().HasDatabaseName("uq_rvie_records");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne<RvieImportLog>().WithMany().HasForeignKey(x => x.ImportId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SunatNotification>(b =>
        {
            // raw_html_sha256 must be exactly 32 bytes, the size of a SHA-256 digest.
            b.ToTable("sunat_notifications", t => t.HasCheckConstraint("ck_sunat_notifications_sha256_len", "octet_length(raw_html_sha256) = 32"));
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.DetectedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => new { x.EmpresaId, x.DetectedAt }).HasDatabaseName("ix_sunat_notifications_empresa_detected");
            // A notification number is unique within an empresa.
            b.HasIndex(x => new { x.EmpresaId, x.NumeroNotif }).IsUnique().HasDatabaseName("uq_sunat_notifications");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SunafilRegistro>(b =>
        {
            b.ToTable("sunafil_registros", t => t.HasCheckConstraint("ck_sunafil_registros_sha256_len", "octet_length(raw_html_sha256) = 32"));
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.DetectedAt).HasDefaultValueSql(Now);
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<SunatRucCacheEntity>(b =>
        {
            // The key is the RUC itself, and the check requires exactly 11 characters, not merely
            // at most 11.
            b.ToTable("sunat_ruc_cache", t => t.HasCheckConstraint("ck_sunat_ruc_cache_ruc_len", "char_length(ruc) = 11"));
            b.HasKey(x => x.Ruc);
            b.Property(x => x.Ruc).HasMaxLength(11);
            // The index on ExpiresAt supports lookups of cache rows by expiry time.
            b.HasIndex(x => x.ExpiresAt).HasDatabaseName("ix_sunat_ruc_cache_expires_at");
        });

        modelBuilder.Entity<CceJob>(b =>
        {
            b.ToTable("cce_jobs", t =>
            {
                // Only these twelve states are allowed. A state written outside the list fails the
                // save.
                t.HasCheckConstraint("ck_cce_jobs_estado", "estado IN ('QUEUED','LOGIN_OK','PAGING','TICKET_REQUESTED','TICKET_READY','DOWNLOAD_READY','COMPLETED','FAILED','FAILED_CAPTCHA','FAILED_DATA_UPDATE_REQUIRED','FAILED_GIVE_UP','CANCELLED')");
                t.HasCheckConstraint("ck_cce_jobs_fail_count", "fail_count >= 0 AND fail_count <= 10");
                // A period may start and end on the same day, but never end before it starts.
                t.HasCheckConstraint("ck_cce_jobs_periodo", "periodo_inicio <= periodo_fin");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.Estado).HasDefaultValue("QUEUED");
            b.Property(x => x.LastPageCompleted).HasDefaultValue(0);
            b.Property(x => x.ComprobantesDescargados).HasDefaultValue(0);
            b.Property(x => x.FailCount).HasDefaultValue(0);
            // The cookie value is stored as jsonb, so it must be valid JSON text.
            b.Property(x => x.CceF5Cookies).HasColumnType("jsonb");
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.UpdatedAt).HasDefaultValueSql(Now);
            b.Property(x => x.XmlIngestPending).HasDefaultValue(true);
            b.HasIndex(x => new { x.Estado, x.UpdatedAt }).HasDatabaseName("ix_cce_jobs_estado_updated");
            // The same start and end for one empresa can exist in only one job. Ranges that
            // overlap but differ are not blocked.
            b.HasIndex(x => new { x.EmpresaId, x.PeriodoInicio, x.PeriodoFin }).IsUnique().HasDatabaseName("uq_cce_jobs_periodo");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CceImportLog>(b =>
        {
            b.ToTable("cce_imports_log");
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.TotalXmlsValidos).HasDefaultValue(0);
            b.Property(x => x.TotalXmlsRechazados).HasDefaultValue(0);
            b.Property(x => x.ImportedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => new { x.EmpresaId, x.ImportedAt }).HasDatabaseName("ix_cce_imports_log_empresa_imported");
            // Restrict means a CCE job that still has import logs cannot be deleted on its own.
            // The logs are removed only through the empresa cascade.
            b.HasOne<CceJob>().WithMany().HasForeignKey(x => x.CceJobId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<XmlDocument>(b =>
        {
            b.ToTable("xml_documents", t =>
            {
                // Documents come from only these two sources, and the payload hash must be 32
                // bytes.
                t.HasCheckConstraint("ck_xml_documents_fuente", "fuente IN ('CCE','DROP_FOLDER')");
                t.HasCheckConstraint("ck_xml_documents_sha256_len", "octet_length(sha256_payload) = 32");
                t.HasCheckConstraint("ck_xml_documents_signature_status", "signature_status IN ('VALID','INVALID','UNVERIFIED')");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.HasCdr).HasDefaultValue(false);
            b.Property(x => x.MontoTotal).HasColumnType(Money);
            b.Property(x => x.IngestedAt).HasDefaultValueSql(Now);
            // The second column is descending, so each empresa's documents are ordered newest
            // emission first. XmlCacheDataSource queries by empresa and emission date range.
            b.HasIndex(x => new { x.EmpresaId, x.FechaEmision }).IsDescending(false, true).HasDatabaseName("ix_xml_documents_empresa_fecha");
            b.HasIndex(x => new { x.EmpresaId, x.RucEmisor }).HasDatabaseName("ix_xml_documents_empresa_ruc_emisor");
            // Deduplication by payload hash within each empresa. Ingesting the same bytes twice
            // for one empresa violates this index, while the same XML under two empresas is
            // allowed.
            b.HasIndex(x => new { x.EmpresaId, x.Sha256Payload }).IsUnique().HasDatabaseName("uq_xml_documents_hash");
            b.HasIndex(x => new { x.EmpresaId, x.TipoComprobante, x.Serie, x.Numero }).HasDatabaseName("ix_xml_documents_empresa_tipo_serie_numero");
            // Deleting a CCE job keeps its documents and clears their job reference.
            b.HasOne<CceJob>().WithMany().HasForeignKey(x => x.CceJobId).OnDelete(DeleteBehavior.SetNull);
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<XmlEvent>(b =>
        {
            b.ToTable("xml_events", t =>
            {
                t.HasCheckConstraint("ck_xml_events_event_type", "event_type IN ('INGEST_OK','INGEST_DUPLICATE','REJECT_INVALID_SIGNATURE','REJECT_INVALID_UBL','REJECT_CERT_UNTRUSTED','STAGING_CLEANED')");
                // Both curr_hash and prev_hash are required, and each must be 32 bytes.
                t.HasCheckConstraint("ck_xml_events_hash_len", "octet_length(curr_hash) = 32 AND octet_length(prev_hash) = 32");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.Metadata).HasColumnType("jsonb");
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => new { x.EmpresaId, x.CreatedAt }).IsDescending(false, true).HasDatabaseName("ix_xml_events_empresa_created");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            // Events outlive their document: deleting an XmlDocument leaves its events with a null
            // reference.
            b.HasOne<XmlDocument>().WithMany().HasForeignKey(x => x.XmlDocumentId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Preliquidacion>(b =>
        {
            // regimen_renta accepts only these five regime names.
            b.ToTable("preliquidaciones", t => t.HasCheckConstraint("ck_preliquidaciones_regimen", "regimen_renta IN ('COEFICIENTE','PORCENTAJE_FIJO','NRUS_CUOTA_FIJA','RER_DEFINITIVO','RMT_PAGO_CUENTA')"));
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            foreach (var p in new[] { nameof(Preliquidacion.IgvCompras), nameof(Preliquidacion.IgvVentas), nameof(Preliquidacion.CreditoFiscal), nameof(Preliquidacion.RentaPagoACuenta) })
                b.Property(p).HasColumnType(Money);
            b.Property(x => x.CoeficienteRenta).HasColumnType("numeric(8,4)");
            // When Fuente is left null on insert, the row records SIRE as its source.
            b.Property(x => x.Fuente).HasDefaultValue("SIRE");
            // The database fills Observaciones with an empty JSON array when the insert leaves it
            // unset.
            b.Property(x => x.Observaciones).HasColumnType("jsonb").HasDefaultValueSql("'[]'::jsonb");
            b.Property(x => x.CalculadaAt).HasDefaultValueSql(Now);
            // There is one preliquidacion per empresa and periodo, and the index orders periodo
            // descending for each empresa.
            b.HasIndex(x => new { x.EmpresaId, x.Periodo }).IsUnique().IsDescending(false, true).HasDatabaseName("ix_preliquidaciones_empresa_periodo");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PreliquidacionEvent>(b =>
        {
            b.ToTable("preliquidacion_events", t =>
            {
                t.HasCheckConstraint("ck_preliquidacion_events_event_type", "event_type IN ('CALCULADA','RECALCULADA','INVALIDADA')");
                t.HasCheckConstraint("ck_preliquidacion_events_hash_len", "octet_length(curr_hash) = 32 AND octet_length(prev_hash) = 32");
            });
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            b.Property(x => x.Metadata).HasColumnType("jsonb");
            b.Property(x => x.CreatedAt).HasDefaultValueSql(Now);
            b.HasIndex(x => new { x.EmpresaId, x.CreatedAt }).IsDescending(false, true).HasDatabaseName("ix_preliquidacion_events_empresa_created");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a preliquidacion keeps its events and clears their reference.
            b.HasOne<Preliquidacion>().WithMany().HasForeignKey(x => x.PreliquidacionId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<PreliquidacionCasilla>(b =>
        {
            b.ToTable("preliquidacion_casillas");
            b.Property(x => x.Id).HasDefaultValueSql(NewUuid);
            // All four amount columns of a casilla use the Money type.
            foreach (var p in new[] { nameof(PreliquidacionCasilla.Registro), nameof(PreliquidacionCasilla.Propuesta), nameof(PreliquidacionCasilla.Declarado), nameof(PreliquidacionCasilla.Diferencia) })
                b.Property(p).HasColumnType(Money);
            b.Property(x => x.CapturadaAt).HasDefaultValueSql(Now);
            // This index is not unique, so the same empresa and periodo may hold many casilla
            // rows.
            b.HasIndex(x => new { x.EmpresaId, x.Periodo }).HasDatabaseName("ix_preliquidacion_casillas_empresa_periodo");
            b.HasOne<Empresa>().WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
        });

        // Columnas sin nombre explícito: PascalCase → snake_case (RawHtmlSha256 → raw_html_sha256).
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
            foreach (var p in entity.GetProperties())
                if (p.GetColumnName() == p.Name)
                    p.SetColumnName(Regex.Replace(p.Name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant());
    }

    /// <summary>rce_imports_log y rvie_imports_log comparten forma.</summary>
    private static void MapImportLog(EntityTypeBuilder b, string table)
    {
        // The constraint name is built from the table name, for example
        // ck_rce_imports_log_sha256_len. raw_sha256 must be 32 bytes.
        b.ToTable(table, t => t.HasCheckConstraint($"ck_{table}_sha256_len", "octet_length(raw_sha256) = 32"));
        // Properties are addressed by name because the builder is non-generic. Renaming Id,
        // ImportedAt, EmpresaId, PerTributario or SireJobId on either entity is therefore not
        // caught by the compiler.
        b.Property<Guid>("Id").HasDefaultValueSql(NewUuid);
        b.Property<DateTimeOffset>("ImportedAt").HasDefaultValueSql(Now);
        // The index on empresa and tax period gets a name built from the table name, like the
        // check constraint above.
        b.HasIndex("EmpresaId", "PerTributario").HasDatabaseName($"ix_{table}_empresa_periodo");
        b.HasOne(typeof(Empresa)).WithMany().HasForeignKey("EmpresaId").OnDelete(DeleteBehavior.Cascade);
        // Restrict means a SIRE job that still has import logs cannot be deleted.
        b.HasOne(typeof(SireJob)).WithMany().HasForeignKey("SireJobId").OnDelete(DeleteBehavior.Restrict);
    }
}
