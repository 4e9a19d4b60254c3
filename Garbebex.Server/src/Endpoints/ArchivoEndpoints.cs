/*
 * Maps the HTTP endpoints of one empresa's digital archive: listing, full-text search, detail,
 * single-file and bulk ZIP download of stored XML documents, manual XML upload, CCE sync job
 * enqueue and status, and server-sent event streams. Every handler first calls
 * VaultEndpoints.TryRequireEmpresaAccessAsync and, when access fails, answers with the deny result
 * it returns. The database reads then filter by the route's empresa id. The list and export
 * handlers share one filter record, ArchivoQuery, which ArchivoQueryValidator checks and
 * BuildQuery turns into an EF query. Search instead runs parameterized PostgreSQL over the EF
 * connection. Files on disk are found by joining ResolveArchivoRoot with each row's
 * FilesystemPath.
 */
using System.Text.Json;
using System.Globalization;
using Garbebex.Auth;
using Garbebex.Auth.Endpoints;
using Garbebex.Domain.ArchivoDigital;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.ArchivoDigital;
using Garbebex.Infrastructure.Cce;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Server.Endpoints.Archivo;
using Garbebex.Server.Middleware;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Garbebex.Server.Endpoints;

/// <summary>Endpoints del módulo Archivo Digital Peruano (REQ 9.6). Todos bajo RequireAuthorization via wildcard.</summary>
public static class ArchivoEndpoints
{
    /// <summary>
    /// Upper bound on the search q length. A 501-character query gets a 400 before any SQL is
    /// built.
    /// </summary>
    private const int MaxQueryLength = 500;
    /// <summary>
    /// Page size used when pageSize is absent, and also by ClampPageSize when the requested size is
    /// below 1.
    /// </summary>
    private const int DefaultPageSize = 200;
    /// <summary>
    /// Ceiling applied by ClampPageSize, so a request for 9000 rows per page gets 5000.
    /// </summary>
    private const int MaxPageSize = 5000;
    // Bulk export cap — prevents accidental downloads of millions of XMLs in a single ZIP.
    // Goal: cap at 1000 per goal spec; exceeding triggers 400 bulk_cap_exceeded.
    private const int BulkExportCap = 1000;

    /// <summary>
    /// Registers every archive route on the given builder and returns it for chaining. Because of
    /// the :guid constraints, literal segments such as export, events, search, jobs, upload and
    /// documents can never match the {xmlDocumentId:guid} detail route, so registration order does
    /// not choose between them.
    /// </summary>
    public static IEndpointRouteBuilder MapArchivoEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/empresas/{id:guid}/archivo/sync", PostSyncAsync);
        app.MapGet("/empresas/{id:guid}/archivo/jobs/{jobId:guid}", GetJobAsync);
        app.MapGet("/empresas/{id:guid}/archivo/jobs", GetJobsAsync);
        app.MapGet("/empresas/{id:guid}/archivo/{xmlDocumentId:guid}/download", GetDownloadAsync);
        // GET /archivo/documents (últimos documentos sin filtros).
        app.MapGet("/empresas/{id:guid}/archivo/documents", GetDocumentsAsync);
        // Serving listing — supports filters (date range / ruc / tipo / serie / monto / moneda).
        app.MapGet("/empresas/{id:guid}/archivo", GetArchivoListAsync);
        // Single doc detail.
        app.MapGet("/empresas/{id:guid}/archivo/{xmlDocumentId:guid}", GetArchivoDetailAsync);
        // Export XMLs filtered por el mismo set — descarga ZIP.
        app.MapGet("/empresas/{id:guid}/archivo/export", GetArchivoExportAsync);
        // SSE — eventos por empresa del archivo (ingest progress) y por job CCE.
        app.MapGet("/empresas/{id:guid}/archivo/events", GetArchivoEventsSseAsync);
        app.MapGet("/empresas/{id:guid}/archivo/jobs/{jobId:guid}/events", GetCceJobEventsSseAsync);
        // Upload manual de XML (drag & drop). multipart/form-data con un XML.
        app.MapPost("/empresas/{id:guid}/archivo/upload", PostUploadAsync).DisableAntiforgery();
        app.MapGet("/empresas/{id:guid}/archivo/search", GetArchivoSearchAsync);
        return app;
    }

    /// <summary>
    /// Lista paginada de XmlDocument con metadata. NO lee XMLs del filesystem (eso
    /// vive en /download). RLS del vault protege cross-empresa: filtramos por empresaId explícito.
    /// </summary>
    private static async Task<IResult> GetArchivoListAsync(
        HttpContext httpCtx,
        Guid id,
        int? page,
        int? pageSize,
        string? rucEmisor,
        string? fechaDesde,
        string? fechaHasta,
        string? serie,
        decimal? montoMin,
        decimal? montoMax,
        string? moneda,
        string? q,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        CancellationToken ct)
    {
        // When ok is false, deny carries the ready-made rejection and is returned as is. Every
        // other handler opens with this same check before touching the database or disk.
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // Repeated tipo keys are collected one value per key, for example ?tipo=01&tipo=03 gives
        // two entries. Empty values are dropped and values are not comma-split.
        var tipos = httpCtx.Request.Query["tipo"].Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();
        // Unlike tipo, signatureStatus accepts both repeats and commas:
        // ?signatureStatus=A,B&signatureStatus=C flattens to [A, B, C], and empty pieces are
        // removed.
        var signatureStatus = httpCtx.Request.Query["signatureStatus"]
            .SelectMany(s => (s ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            .ToList();

        // Empty lists are passed as null so the validator and BuildQuery see "no filter". A date
        // that fails TryParseDateOnly also becomes null, so that date bound is not applied.
        var query_ = new ArchivoQuery(
            RucEmisor: rucEmisor,
            FechaDesde: TryParseDateOnly(fechaDesde),
            FechaHasta: TryParseDateOnly(fechaHasta),
            Tipos: tipos.Count > 0 ? tipos : null,
            Serie: serie,
            MontoMin: montoMin,
            MontoMax: montoMax,
            Moneda: moneda,
            SignatureStatus: signatureStatus.Count > 0 ? signatureStatus : null,
            FullText: q);

        // Validation runs before any database access, so an invalid filter set never reaches
        // CountAsync.
        var validationErrors = ArchivoQueryValidator.Validate(query_);
        if (validationErrors.Count > 0)
        {
            // Returns one object per validation error (field, code, message) inside a
            // problem-style body with status 400.
            return Results.Json(
                new
                {
                    type = "https://garbebex.app/errors/archivo/query-invalid",
                    title = "Filtros inválidos",
                    status = StatusCodes.Status400BadRequest,
                    errors = validationErrors.Select(e => new
                    {
                        field = e.Field,
                        code = e.Code,
                        message = e.Message
                    }),
                },
                statusCode: StatusCodes.Status400BadRequest);
        }

        // Page numbers below 1 (0, -3) are treated as page 1.
        var actualPage = Math.Max(1, page ?? 1);
        var actualPageSize = ClampPageSize(pageSize ?? DefaultPageSize);

        var baseQuery = BuildQuery(db, id, query_);
        // Counts the full filtered set before paging so total and total_pages describe every
        // matching row, not just this page.
        var total = await baseQuery.CountAsync(ct).ConfigureAwait(false);
        // The total is divided as a double and rounded up. For example, 401 rows at 200 per page
        // give ceil(2.005) = 3 pages, and 0 rows give 0 pages.
        var totalPages = (int)Math.Ceiling(total / (double)actualPageSize);

        // Newest issue date first, with same-day documents ordered by ingestion time. Skip uses
        // (page - 1) * size, so page 3 at 200 per page skips 400 rows.
        var docs = await baseQuery
            .OrderByDescending(d => d.FechaEmision)
            .ThenByDescending(d => d.IngestedAt)
            .Skip((actualPage - 1) * actualPageSize)
            .Take(actualPageSize)
            .Select(d => new
            {
                id = d.Id,
                tipo_comprobante = d.TipoComprobante,
                serie = d.Serie,
                numero = d.Numero,
                fecha_emision = d.FechaEmision.ToString("yyyy-MM-dd"),
                ruc_emisor = d.RucEmisor,
                razon_social_emisor = d.RazonSocialEmisor,
                ruc_receptor = d.RucReceptor,
                documento_receptor = d.DocumentoReceptor,
                moneda = d.Moneda,
                monto_total = d.MontoTotal,
                has_cdr = d.HasCdr,
                fuente = d.Fuente,
                ingested_at = d.IngestedAt,
                signature_status = d.SignatureStatus,
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // total_pages may be smaller than the requested page. An out-of-range page returns an
        // empty items list, not an error.
        return Results.Ok(new
        {
            items = docs,
            page = actualPage,
            page_size = actualPageSize,
            total,
            total_pages = totalPages,
        });
    }

    /// <summary>
    /// Search full-text del Archivo Digital FASE 10.B.
    /// GET /empresas/{id}/archivo/search?q=...&amp;page=&amp;pageSize=&amp;withSnippet=&amp;fechaDesde=&amp;fechaHasta=&amp;tipo=
    /// Excluye identification_required, filtered, quarantine (signature_status='VALID' only).
    /// </summary>
    private static async Task<IResult> GetArchivoSearchAsync(
        HttpContext httpCtx,
        Guid id,
        string q,
        int? page,
        int? pageSize,
        bool? withSnippet,
        string? fechaDesde,
        string? fechaHasta,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // A missing, empty or whitespace-only q is rejected, because websearch_to_tsquery would
        // have nothing to match.
        if (string.IsNullOrWhiteSpace(q))
        {
            return Results.Json(new { type = "https://garbebex.app/errors/archivo/search-q-required",
                                      title = "q es requerido" }, statusCode: StatusCodes.Status400BadRequest);
        }
        if (q.Length > MaxQueryLength)
        {
            return Results.Json(new { type = "https://garbebex.app/errors/archivo/search-q-too-long",
                                      title = $"q máximo {MaxQueryLength} chars" }, statusCode: StatusCodes.Status400BadRequest);
        }

        // These tipo values feed d.tipo_comprobante = ANY(@tipos) as a text array, in both the
        // count and select statements.
        var tipos = httpCtx.Request.Query["tipo"].Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();

        // A date that is missing or not exactly yyyy-MM-dd gives null, and its clause is left out
        // of both SQL texts.
        DateOnly? fDesde = TryParseDateOnly(fechaDesde);
        DateOnly? fHasta = TryParseDateOnly(fechaHasta);

        var actualPage = Math.Max(1, page ?? 1);
        var actualPageSize = ClampPageSize(pageSize ?? DefaultPageSize);
        // ts_headline is only computed when withSnippet=true is passed, so by default the snippet
        // column is absent from the SELECT.
        var doSnippet = withSnippet ?? false;

        // SQL parametrizado. Usamos websearch_to_tsquery para tolerar phrases + queries cortas.
        var offset = (actualPage - 1) * actualPageSize;

        var sqlBuilder = new System.Text.StringBuilder();
        // The CTE builds the tsquery once from @q. The rank, headline and match clauses reuse it
        // through (SELECT tsq FROM q).
        sqlBuilder.Append("WITH q AS (SELECT websearch_to_tsquery('garbebex_core.spanish_unaccent', @q) AS tsq) ");
        sqlBuilder.Append("SELECT d.id, d.empresa_id, d.cce_job_id, d.fuente, d.sha256_payload, d.filesystem_path, d.has_cdr, ");
        sqlBuilder.Append("d.tipo_comprobante, d.serie, d.numero, d.fecha_emision, d.ruc_emisor, d.razon_social_emisor, ");
        sqlBuilder.Append("d.ruc_receptor, d.documento_receptor, d.moneda, d.monto_total, d.payload_text, ");
        sqlBuilder.Append("d.signature_status, d.cert_serial, d.cert_issuer, d.cert_not_after, d.ingested_at, d.ingested_by, ");
        // rank is column ordinal 24 in this SELECT list. The reader below addresses columns by
        // ordinal, so inserting or removing a selected column shifts every later index.
        sqlBuilder.Append("ts_rank(d.payload_tsv, (SELECT tsq FROM q)) AS rank");
        if (doSnippet)
        {
            // When present, snippet is ordinal 25, and matched words are wrapped in <b></b>. The
            // reader reads ordinal 25 only when doSnippet is true, because && short-circuits.
            sqlBuilder.Append(", ts_headline('garbebex_core.spanish_unaccent', coalesce(d.payload_text,''), (SELECT tsq FROM q), 'StartSel=<b>,StopSel=</b>,MaxFragments=2,MaxWords=20') AS snippet");
        }
        sqlBuilder.Append(" FROM garbebex_core.xml_documents d ");
        // Restricts results to the route's empresa and to signature_status = 'VALID'. The count
        // query repeats both conditions so total matches the rows returned.
        sqlBuilder.Append("WHERE d.empresa_id = @empresaId ");
        sqlBuilder.Append("AND d.signature_status = 'VALID' ");
        sqlBuilder.Append("AND d.payload_tsv @@ (SELECT tsq FROM q) ");

        // Parameter values are bound, not concatenated, so q reaches PostgreSQL only as data.
        var parameters = new List<NpgsqlParameter>
        {
            new("q", q),
            new("empresaId", id),
        };

        // Count sql — mismo set sin LIMIT/ORDER.
        var countSql = "SELECT COUNT(*) FROM garbebex_core.xml_documents d, websearch_to_tsquery('garbebex_core.spanish_unaccent', @q) tsq WHERE d.empresa_id = @empresaIdC AND d.signature_status = 'VALID' AND d.payload_tsv @@ tsq";
        // The count statement gets its own parameter list and objects, with the empresa parameter
        // named empresaIdC. The two statements run as separate commands.
        var countParams = new List<NpgsqlParameter> { new("q", q), new("empresaIdC", id) };

        // Each optional filter is appended to both texts with matching parameters. Leaving one out
        // of either would make total disagree with items. The builder text ends clauses with a
        // trailing space, while countSql prepends one.
        if (fDesde is not null)
        {
            sqlBuilder.Append("AND d.fecha_emision >= @fechaDesde ");
            parameters.Add(new NpgsqlParameter("fechaDesde", fDesde.Value));
            countSql += " AND d.fecha_emision >= @fechaDesde";
            countParams.Add(new NpgsqlParameter("fechaDesde", fDesde.Value));
        }
        if (fHasta is not null)
        {
            sqlBuilder.Append("AND d.fecha_emision <= @fechaHasta ");
            parameters.Add(new NpgsqlParameter("fechaHasta", fHasta.Value));
            countSql += " AND d.fecha_emision <= @fechaHasta";
            countParams.Add(new NpgsqlParameter("fechaHasta", fHasta.Value));
        }
        if (tipos.Count > 0)
        {
            sqlBuilder.Append("AND d.tipo_comprobante = ANY(@tipos) ");
            parameters.Add(new NpgsqlParameter("tipos", tipos.ToArray()));
            countSql += " AND d.tipo_comprobante = ANY(@tipos)";
            countParams.Add(new NpgsqlParameter("tipos", tipos.ToArray()));
        }

        // Orders by relevance, then newest issue date. LIMIT and OFFSET are bound parameters: page
        // 3 at 200 per page gives LIMIT 200 OFFSET 400.
        sqlBuilder.Append("ORDER BY rank DESC, d.fecha_emision DESC ");
        sqlBuilder.Append("LIMIT @limit OFFSET @offset");
        parameters.Add(new NpgsqlParameter("limit", actualPageSize));
        parameters.Add(new NpgsqlParameter("offset", offset));

        // DbCommand explícito sobre la conexión de EF.
        var conn = db.Database.GetDbConnection();
        // Reuses EF's own connection and opens it only if it is not already open.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
        }

        // The count runs first, on the same connection, before the paged select.
        await using var countCmd = conn.CreateCommand();
        countCmd.CommandText = countSql;
        foreach (var p in countParams) countCmd.Parameters.Add(p);
        var totalScalar = await countCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*) comes back as a boxed bigint. Convert.ToInt32 with the invariant culture turns
        // it into the int used for paging.
        var total = Convert.ToInt32(totalScalar, System.Globalization.CultureInfo.InvariantCulture);

        var items = new List<object>();
        await using (var selectCmd = conn.CreateCommand())
        {
            selectCmd.CommandText = sqlBuilder.ToString();
            foreach (var p in parameters) selectCmd.Parameters.Add(p);
            await using var reader = await selectCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Ordinals follow the SELECT list: 0 id, 3 fuente, 6 has_cdr, 7 to 12 tipo through
                // razon_social_emisor, 15 moneda, 16 monto_total, 18 signature_status, 22
                // ingested_at. Only razon_social_emisor and snippet are checked for NULL.
                items.Add(new
                {
                    id = reader.GetGuid(0),
                    tipo_comprobante = reader.GetString(7),
                    serie = reader.GetString(8),
                    numero = reader.GetInt32(9),
                    fecha_emision = DateOnly.FromDateTime(reader.GetDateTime(10)).ToString("yyyy-MM-dd"),
                    ruc_emisor = reader.GetString(11),
                    razon_social_emisor = reader.IsDBNull(12) ? null : reader.GetString(12),
                    moneda = reader.GetString(15),
                    monto_total = reader.GetDecimal(16),
                    has_cdr = reader.GetBoolean(6),
                    fuente = reader.GetString(3),
                    ingested_at = reader.GetDateTime(22),
                    signature_status = reader.GetString(18),
                    score = reader.GetFloat(24),
                    snippet = doSnippet && !reader.IsDBNull(25) ? reader.GetString(25) : null,
                });
            }
        }

        // Computed the same way as in the listing, for example 0 matches give 0 pages.
        var totalPages = (int)Math.Ceiling(total / (double)actualPageSize);
        // Echoes q and whether snippets were produced, so the caller can tie the page to its
        // request.
        return Results.Ok(new
        {
            items,
            page = actualPage,
            page_size = actualPageSize,
            total,
            total_pages = totalPages,
            query = new { q, snippet = doSnippet },
        });
    }

    /// <summary>
    /// POST /empresas/{id}/archivo/upload — ingesta manual de un único XML (multipart/form-data).
    /// 202 con el resumen de ingesta.
    /// </summary>
    private static async Task<IResult> PostUploadAsync(
        HttpContext httpCtx,
        Guid id,
        IUserEmpresaAccessRepository accessRepo,
        IXmlIngestor ingestor,
        GarbebexDbContext db,
        CancellationToken ct)
    {
        // Limit of 50 MB, that is 50 * 1024 * 1024 = 52,428,800 bytes. The Length check below
        // compares against this value.
        const long MaxUploadMb = 50;
        const long MaxUploadBytes = MaxUploadMb * 1024 * 1024;

        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // A request that is not form-encoded is rejected before any attempt to read the body as a
        // form.
        if (!httpCtx.Request.HasFormContentType)
        {
            return Results.BadRequest(new { error = "multipart_form_required" });
        }

        var form = await httpCtx.Request.ReadFormAsync(ct).ConfigureAwait(false);
        // Only the first uploaded file is considered; any further files in the form are ignored.
        var file = form.Files.Count > 0 ? form.Files[0] : null;
        if (file is null || file.Length == 0)
        {
            return Results.BadRequest(new { error = "file_required" });
        }
        // The size check uses the declared part length, so the file is rejected with 413 before it
        // is copied into memory.
        if (file.Length > MaxUploadBytes)
        {
            return Results.Json(new
            {
                error = "file_too_large",
                message = $"Máximo {MaxUploadMb} MB por upload.",
            }, statusCode: StatusCodes.Status413PayloadTooLarge);
        }
        // Only the file name's extension is checked here, case-insensitively. The content is left
        // to the ingestor.
        if (!file.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            return Results.BadRequest(new { error = "xml_only", message = "Endpoint solo acepta .xml individual." });
        }

        // Called on this request's DbContext after all request checks pass and before the file is
        // buffered and ingested.
        await EmpresaScopeMiddleware.WithSystemScopeAsync(db, ct).ConfigureAwait(false);

        byte[] bytes;
        // The whole file is buffered into a byte array, up to the 50 MB cap, because
        // IngestSingleXmlAsync takes bytes rather than a stream.
        using (var ms = new System.IO.MemoryStream())
        {
            await file.CopyToAsync(ms, ct).ConfigureAwait(false);
            bytes = ms.ToArray();
        }

        // Ingests under the route's empresa with a null second argument and the source tag
        // DROP_FOLDER, keeping the client file name.
        var summary = await ingestor.IngestSingleXmlAsync(id, null, "DROP_FOLDER", bytes, file.FileName, ct).ConfigureAwait(false);

        // Responds 202 with the ingestor's counters, whatever they are, so a duplicate or rejected
        // file still yields 202 with nonzero duplicates or rejected.
        return Results.Json(new
        {
            ingested = summary.Ingested,
            duplicates = summary.Duplicates,
            rejected = summary.Rejected,
            errors = summary.Errors,
        }, statusCode: StatusCodes.Status202Accepted);
    }

    /// <summary>
    /// GET /empresas/{id}/archivo/{xmlDocumentId} — detalle de un comprobante: metadata, prefijo del
    /// SHA-256 del payload y tamaño del archivo en disco (si existe).
    /// </summary>
    private static async Task<IResult> GetArchivoDetailAsync(
        HttpContext httpCtx,
        Guid id,
        Guid xmlDocumentId,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        IConfiguration cfg,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // Matching on both the document id and the empresa id makes another empresa's document
        // look exactly like a missing one (404).
        var doc = await db.XmlDocuments
            .Where(d => d.Id == xmlDocumentId && d.EmpresaId == id)
            .Select(d => new
            {
                d.Id,
                d.TipoComprobante,
                d.Serie,
                d.Numero,
                d.FechaEmision,
                d.RucEmisor,
                d.RazonSocialEmisor,
                d.RucReceptor,
                d.DocumentoReceptor,
                d.Moneda,
                d.MontoTotal,
                d.HasCdr,
                d.Fuente,
                d.SignatureStatus,
                d.CertSerial,
                d.CertIssuer,
                d.CertNotAfter,
                d.CceJobId,
                d.IngestedAt,
                d.FilesystemPath,
                d.Sha256Payload,
            })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        if (doc is null) return Results.NotFound(new { error = "xml_document_not_found" });

        // Lower-case hex of the stored hash. The first 8 characters correspond to its first 4
        // bytes.
        var shaHex = Convert.ToHexString(doc.Sha256Payload).ToLowerInvariant();
        var shaPrefix = shaHex.Substring(0, 8);
        long? sizeBytes = null;
        // The size is read from disk at request time. A missing file just leaves size_bytes null
        // instead of failing the request.
        var root = ResolveArchivoRoot(cfg);
        var fullPath = System.IO.Path.Combine(root, doc.FilesystemPath);
        if (System.IO.File.Exists(fullPath))
        {
            // Any exception while reading the length (for example, the file vanishing after
            // Exists) is swallowed, and size stays null.
            try
            {
                sizeBytes = new System.IO.FileInfo(fullPath).Length;
            }
            catch
            {
                // El tamaño es best-effort; si no se puede leer queda null.
            }
        }

        return Results.Ok(new
        {
            id = doc.Id,
            tipo_comprobante = doc.TipoComprobante,
            serie = doc.Serie,
            numero = doc.Numero,
            fecha_emision = doc.FechaEmision.ToString("yyyy-MM-dd"),
            ruc_emisor = doc.RucEmisor,
            razon_social_emisor = doc.RazonSocialEmisor,
            ruc_receptor = doc.RucReceptor,
            documento_receptor = doc.DocumentoReceptor,
            moneda = doc.Moneda,
            monto_total = doc.MontoTotal,
            has_cdr = doc.HasCdr,
            fuente = doc.Fuente,
            signature_status = doc.SignatureStatus,
            cert_serial = doc.CertSerial,
            cert_issuer = doc.CertIssuer,
            cert_not_after = doc.CertNotAfter,
            cce_job_id = doc.CceJobId,
            ingested_at = doc.IngestedAt,
            sha256_prefix = shaPrefix,
            filesystem_path = doc.FilesystemPath,
            size_bytes = sizeBytes,
        });
    }

    /// <summary>Construye IQueryable con filtros; mismo predicado para listing y export.</summary>
    private static IQueryable<XmlDocument> BuildQuery(GarbebexDbContext db, Guid empresaId, ArchivoQuery query)
    {
        // Read-only query: AsNoTracking skips change tracking, and the empresa filter is always
        // applied first.
        var q = db.XmlDocuments
            .AsNoTracking()
            .Where(d => d.EmpresaId == empresaId);

        // The status filter comes from EffectiveSignatureStatus, not the raw SignatureStatus
        // field. When it is empty, no status condition is added.
        var effSig = query.EffectiveSignatureStatus;
        if (effSig.Count > 0)
        {
            q = q.Where(d => effSig.Contains(d.SignatureStatus));
        }

        // Null and empty strings both mean no filter for RucEmisor, Serie and Moneda. Matching is
        // exact equality.
        if (!string.IsNullOrEmpty(query.RucEmisor))
        {
            q = q.Where(d => d.RucEmisor == query.RucEmisor);
        }
        // Both date bounds are inclusive, so equal desde and hasta select a single issue date.
        if (query.FechaDesde is { } desde)
        {
            q = q.Where(d => d.FechaEmision >= desde);
        }
        if (query.FechaHasta is { } hasta)
        {
            q = q.Where(d => d.FechaEmision <= hasta);
        }
        // A null or empty Tipos list adds no condition. Otherwise it is translated to an IN-style
        // membership test.
        if (query.Tipos is { Count: > 0 } tipos)
        {
            q = q.Where(d => tipos.Contains(d.TipoComprobante));
        }
        if (!string.IsNullOrEmpty(query.Serie))
        {
            q = q.Where(d => d.Serie == query.Serie);
        }
        if (!string.IsNullOrEmpty(query.Moneda))
        {
            q = q.Where(d => d.Moneda == query.Moneda);
        }
        // Amount bounds are inclusive and compare MontoTotal regardless of Moneda, unless Moneda
        // is also filtered.
        if (query.MontoMin is { } min)
        {
            q = q.Where(d => d.MontoTotal >= min);
        }
        if (query.MontoMax is { } max)
        {
            q = q.Where(d => d.MontoTotal <= max);
        }
        // Each condition narrows the query with AND. Nothing executes until the caller counts,
        // pages or materializes it.
        return q;
    }

    /// <summary>
    /// Sizes below 1 fall back to 200, and sizes above 5000 are cut to 5000. For example, 0 gives
    /// 200, 50 stays 50 and 9000 gives 5000.
    /// </summary>
    private static int ClampPageSize(int pageSize) => pageSize < 1
        ? DefaultPageSize
        : Math.Min(pageSize, MaxPageSize);

    private static DateOnly? TryParseDateOnly(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Only the exact yyyy-MM-dd layout parses. Any other layout, such as one with slashes,
        // yields null instead of an error.
        return DateOnly.TryParseExact(s, "yyyy-MM-dd", out var d) ? d : null;
    }

    /// <summary>
    /// Lookup order is the configuration key, then the GARBEBEX_ARCHIVO_ROOT environment variable,
    /// then Garbebex/archivo under the common application data folder. Detail, download and export
    /// all resolve the root through this method.
    /// </summary>
    private static string ResolveArchivoRoot(IConfiguration cfg) =>
        cfg["Garbebex:ArchivoDigital:Root"]
        ?? Environment.GetEnvironmentVariable("GARBEBEX_ARCHIVO_ROOT")
        ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "archivo");

    /// <summary>
    /// Descarga un XML individual del vault. Lee <see cref="XmlDocument.FilesystemPath"/>
    /// (relativo al ArchivoRoot), valida owner, retorna file stream.
    /// </summary>
    private static async Task<IResult> GetDownloadAsync(
        HttpContext httpCtx,
        Guid id,
        Guid xmlDocumentId,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        IConfiguration cfg,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // Loads only the fields needed for the path and the file name, scoped to the route's
        // empresa.
        var doc = await db.XmlDocuments
            .Where(d => d.Id == xmlDocumentId && d.EmpresaId == id)
            .Select(d => new { d.FilesystemPath, d.Serie, d.Numero, d.TipoComprobante })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        if (doc is null) return Results.NotFound(new { error = "xml_document_not_found" });

        var root = ResolveArchivoRoot(cfg);
        var fullPath = System.IO.Path.Combine(root, doc.FilesystemPath);
        // A row whose file is absent on disk gets a distinct filesystem_missing 404, which echoes
        // the stored relative path.
        if (!System.IO.File.Exists(fullPath))
        {
            return Results.NotFound(new { error = "filesystem_missing", path = doc.FilesystemPath });
        }

        // The download name is built from the row. For example, tipo 01, serie F001 and numero 123
        // give 01-F001-123.xml.
        var filename = $"{doc.TipoComprobante}-{doc.Serie}-{doc.Numero}.xml";
        // Results.File streams from the physical path with an XML content type and the computed
        // attachment name.
        return Results.File(fullPath, "application/xml", filename);
    }

    /// <summary>
    /// GET /empresas/{id}/archivo/documents — últimos 100 documentos de la empresa, por fechaEmision desc.
    /// </summary>
    private static async Task<IResult> GetDocumentsAsync(
        HttpContext httpCtx,
        Guid id,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // Unlike the listing, this takes a fixed 100 rows with no signature-status or other
        // filter, ordered the same way (issue date, then ingestion time, newest first).
        var items = await db.XmlDocuments
            .Where(d => d.EmpresaId == id)
            .OrderByDescending(d => d.FechaEmision)
            .ThenByDescending(d => d.IngestedAt)
            .Take(100)
            .Select(d => new
            {
                xml_document_id = d.Id,
                tipo_comprobante = d.TipoComprobante,
                serie = d.Serie,
                numero = d.Numero,
                fecha_emision = d.FechaEmision.ToString("yyyy-MM-dd"),
                ruc_emisor = d.RucEmisor,
                razon_social_emisor = d.RazonSocialEmisor,
                moneda = d.Moneda,
                monto_total = d.MontoTotal,
                has_cdr = d.HasCdr,
                ingested_at = d.IngestedAt,
            })
            .ToListAsync(ct).ConfigureAwait(false);

        return Results.Ok(new { empresa_id = id, items });
    }

    /// <summary>
    /// POST /empresas/{id}/archivo/sync — encola job CCE.
    /// 202 con cuerpo { jobId, empresaId, periodoInicio, periodoFin, estado: "QUEUED" }.
    /// 409 si ya existe job activo (estado != terminal) para mismo (empresa, rango).
    /// </summary>
    private static async Task<IResult> PostSyncAsync(
        HttpContext httpCtx,
        Guid id,
        SyncRequest? body,
        IUserEmpresaAccessRepository accessRepo,
        ICceImportEnqueuer enqueuer,
        GarbebexDbContext db,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("ArchivoEndpoints.PostSync");
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // A missing property in the JSON body stays at DateOnly's default value, so an absent date
        // and a null body both end up here with 400.
        if (body is null || body.PeriodoInicio == default || body.PeriodoFin == default)
        {
            return Results.BadRequest(new { error = "periodo_inicio_y_fin_requeridos" });
        }
        // Equal start and end dates are allowed; only a start after the end is rejected.
        if (body.PeriodoInicio > body.PeriodoFin)
        {
            return Results.BadRequest(new { error = "periodo_inicio_debe_ser_anterior_a_periodo_fin" });
        }

        // Dedup best-effort. Activos = cualquiera que NO esté en estado terminal.
        var nonTerminalEstados = new[]
        {
            "QUEUED", "LOGIN_OK", "PAGING",
            "TICKET_REQUESTED", "TICKET_READY", "DOWNLOAD_READY",
        };
        // Looks for an active job with the exact same start and end. Overlapping but different
        // ranges are not detected. The check and the enqueue are separate steps.
        var existing = await db.CceJobs
            .Where(j => j.EmpresaId == id
                && j.PeriodoInicio == body.PeriodoInicio
                && j.PeriodoFin == body.PeriodoFin
                && nonTerminalEstados.Contains(j.Estado))
            .Select(j => j.Id)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // FirstOrDefaultAsync on a Guid projection returns Guid.Empty when nothing matches, so any
        // other value is an active job's id.
        if (existing != Guid.Empty)
        {
            return Results.Json(new
            {
                error = "job_already_active",
                jobId = existing,
                message = "Ya existe un job de sincronización activo para ese rango.",
            }, statusCode: StatusCodes.Status409Conflict);
        }

        // Only reached when no matching active job was found. The enqueuer's returned id is both
        // logged and returned.
        var jobId = await enqueuer.EnqueueAsync(id, body.PeriodoInicio, body.PeriodoFin, ct).ConfigureAwait(false);
        logger.LogInformation(
            "CCE import encolado: job={JobId} empresa={Empresa} rango={Inicio}..{Fin}",
            jobId, id, body.PeriodoInicio, body.PeriodoFin);

        // The response reports QUEUED directly rather than re-reading the job row.
        return Results.Json(new
        {
            jobId,
            empresaId = id,
            periodoInicio = body.PeriodoInicio.ToString("yyyy-MM-dd"),
            periodoFin = body.PeriodoFin.ToString("yyyy-MM-dd"),
            estado = "QUEUED",
        }, statusCode: StatusCodes.Status202Accepted);
    }

    /// <summary>
    /// JSON body of the sync request. Both dates are init-only and are checked in PostSyncAsync for
    /// default values and order.
    /// </summary>
    public sealed class SyncRequest
    {
        public DateOnly PeriodoInicio { get; init; }
        public DateOnly PeriodoFin { get; init; }
    }

    /// <summary>GET /empresas/{id}/archivo/jobs/{jobId} — status de un job sync.</summary>
    private static async Task<IResult> GetJobAsync(
        HttpContext httpCtx,
        Guid id,
        Guid jobId,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // Scoped by both the job id and the empresa id, so a job belonging to another empresa
        // returns the same 404 as a missing one.
        var job = await db.CceJobs
            .Where(j => j.Id == jobId && j.EmpresaId == id)
            .Select(j => new
            {
                job_id = j.Id,
                empresa_id = j.EmpresaId,
                periodo_inicio = j.PeriodoInicio.ToString("yyyy-MM-dd"),
                periodo_fin = j.PeriodoFin.ToString("yyyy-MM-dd"),
                estado = j.Estado,
                fail_count = j.FailCount,
                last_error = j.LastError,
                comprobantes_descargados = j.ComprobantesDescargados,
                ticket_id = j.CceTicketId,
                created_at = j.CreatedAt,
                updated_at = j.UpdatedAt,
            })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // Returns the projected row as is, including last_error and the CCE ticket id.
        return job is null ? Results.NotFound(new { error = "job_not_found" }) : Results.Ok(job);
    }

    /// <summary>GET /empresas/{id}/archivo/jobs — últimos N jobs (para UI lista).</summary>
    private static async Task<IResult> GetJobsAsync(
        HttpContext httpCtx,
        Guid id,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok) return deny!;

        // The 50 most recently created jobs. This projection omits the ticket id and the
        // downloaded count that the single-job endpoint returns.
        var items = await db.CceJobs
            .Where(j => j.EmpresaId == id)
            .OrderByDescending(j => j.CreatedAt)
            .Take(50)
            .Select(j => new
            {
                job_id = j.Id,
                periodo_inicio = j.PeriodoInicio.ToString("yyyy-MM-dd"),
                periodo_fin = j.PeriodoFin.ToString("yyyy-MM-dd"),
                estado = j.Estado,
                fail_count = j.FailCount,
                last_error = j.LastError,
                created_at = j.CreatedAt,
                updated_at = j.UpdatedAt,
            })
            .ToListAsync(ct).ConfigureAwait(false);

        return Results.Ok(new { empresa_id = id, items });
    }

    /// <summary>
    /// GET /empresas/{id}/archivo/export — genera ZIP streaming de XMLs filtrados por el
    /// mismo set que <see cref="BuildQuery"/>. Si el filtro coincide con más de BulkExportCap
    /// documentos, 400 bulk-cap-exceeded.
    /// </summary>
    private static async Task GetArchivoExportAsync(
        HttpContext httpCtx,
        Guid id,
        string? rucEmisor,
        string? fechaDesde,
        string? fechaHasta,
        string? serie,
        decimal? montoMin,
        decimal? montoMax,
        string? moneda,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        IConfiguration cfg,
        CancellationToken ct)
    {
        // This handler returns Task rather than IResult because it writes the response directly.
        // The deny result therefore has to be executed against the context explicitly.
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok)
        {
            await deny!.ExecuteAsync(httpCtx).ConfigureAwait(false);
            return;
        }

        var tipos = httpCtx.Request.Query["tipo"].Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();

        // Export has no signatureStatus or q parameter. It always uses SignatureStatusDefault and
        // no full text, so its status filter can differ from a listing request that passed
        // signatureStatus.
        var query_ = new ArchivoQuery(
            RucEmisor: rucEmisor,
            FechaDesde: TryParseDateOnly(fechaDesde),
            FechaHasta: TryParseDateOnly(fechaHasta),
            Tipos: tipos.Count > 0 ? tipos : null,
            Serie: serie,
            MontoMin: montoMin,
            MontoMax: montoMax,
            Moneda: moneda,
            SignatureStatus: ArchivoQuery.SignatureStatusDefault,
            FullText: null);

        // Errors are written to the response directly, and the status code must be set before the
        // JSON body starts.
        var validationErrors = ArchivoQueryValidator.Validate(query_);
        if (validationErrors.Count > 0)
        {
            httpCtx.Response.StatusCode = StatusCodes.Status400BadRequest;
            await httpCtx.Response.WriteAsJsonAsync(
                new
                {
                    type = "https://garbebex.app/errors/archivo/query-invalid",
                    title = "Filtros inválidos",
                    errors = validationErrors,
                },
                ct).ConfigureAwait(false);
            return;
        }

        // Built with the same BuildQuery as the listing, so apart from status and full text the
        // same filters give the same set.
        var baseQuery = BuildQuery(db, id, query_);

        // Cap check ANTES de materializar la lista en memoria.
        var requestedCount = await baseQuery.CountAsync(ct).ConfigureAwait(false);
        // The count is compared against the cap before any rows are loaded. Exactly 1000 matches
        // are exported, while 1001 gets 400 with the requested count and the cap in the body.
        if (requestedCount > BulkExportCap)
        {
            httpCtx.Response.StatusCode = StatusCodes.Status400BadRequest;
            await httpCtx.Response.WriteAsJsonAsync(
                new
                {
                    type = "https://garbebex.app/errors/archivo/bulk-cap-exceeded",
                    title = "Demasiados documentos",
                    detail = $"Tu filtro coincide con {requestedCount} documentos; el cap del export es {BulkExportCap}. "
                        + "Refiná filtros o usá rangos más chicos.",
                    cap = BulkExportCap,
                    requested = requestedCount,
                },
                ct).ConfigureAwait(false);
            return;
        }

        // Oldest first by issue date, then ingestion time. Only the fields the ZIP writer needs
        // are materialized into BulkExportDoc records.
        var docs = await baseQuery
            .OrderBy(d => d.FechaEmision)
            .ThenBy(d => d.IngestedAt)
            .Select(d => new BulkExportDoc(
                d.Id,
                d.FilesystemPath,
                d.Sha256Payload,
                d.TipoComprobante,
                d.Serie,
                d.Numero,
                d.FechaEmision,
                d.RucEmisor,
                d.RazonSocialEmisor,
                d.Moneda,
                d.MontoTotal))
            .ToListAsync(ct).ConfigureAwait(false);

        // The name uses UTC time and the empresa id in N format (32 hex digits, no hyphens), so
        // two exports in different seconds get different names.
        var ts = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        var zipName = $"archivo-{id:N}-{ts}.zip";
        httpCtx.Response.ContentType = "application/zip";
        // Content type and disposition are set before the writer touches the body, since headers
        // cannot change once the body has started.
        httpCtx.Response.Headers.ContentDisposition = $"attachment; filename=\"{zipName}\"";

        var root = ResolveArchivoRoot(cfg);
        // ZipArchive escribe en forma síncrona (descriptores de entrada, directorio central) sobre el body.
        httpCtx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>()!.AllowSynchronousIO = true;
        // The ZIP is written straight to the response body, reading each file from the resolved
        // root plus its FilesystemPath.
        await BulkExportZipWriter.WriteAsync(httpCtx.Response.Body, root, docs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET /empresas/{id}/archivo/events — SSE de eventos del archivo de la empresa (ingest progress).
    /// </summary>
    private static async Task GetArchivoEventsSseAsync(
        HttpContext httpCtx,
        Guid id,
        string? type,
        IUserEmpresaAccessRepository accessRepo,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // The access check runs before subscribing, and a denied request never opens the stream.
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok)
        {
            await deny!.ExecuteAsync(httpCtx).ConfigureAwait(false);
            return;
        }

        var logger = loggerFactory.CreateLogger("ArchivoEndpoints.SseEvents");
        // The channel is derived from the empresa id alone, so this stream carries archive events
        // for the whole empresa.
        var channel = RedisXmlEventPublisher.ChannelFor(id);
        // The optional type query value is passed on unchanged, and the handler owns the response
        // until it finishes or ct is cancelled.
        await ArchivoSseHandler.StreamAsync(httpCtx, channel, type, logger, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET /empresas/{id}/archivo/jobs/{jobId}/events — SSE de eventos del job CCE.
    /// Verifica que el job pertenezca a la empresa antes de suscribirse.
    /// </summary>
    private static async Task GetCceJobEventsSseAsync(
        HttpContext httpCtx,
        Guid id,
        Guid jobId,
        string? type,
        IUserEmpresaAccessRepository accessRepo,
        GarbebexDbContext db,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var (ok, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct).ConfigureAwait(false);
        if (!ok)
        {
            await deny!.ExecuteAsync(httpCtx).ConfigureAwait(false);
            return;
        }

        // Confirma existencia + pertenencia antes de abrir el stream — evita enumeración cross-empresa.
        var owns = await db.CceJobs.AnyAsync(j => j.Id == jobId && j.EmpresaId == id, ct).ConfigureAwait(false);
        // A job of another empresa and a nonexistent job both get the same 404 body.
        if (!owns)
        {
            httpCtx.Response.StatusCode = StatusCodes.Status404NotFound;
            await httpCtx.Response.WriteAsJsonAsync(new { error = "job_not_found" }, ct).ConfigureAwait(false);
            return;
        }

        var logger = loggerFactory.CreateLogger("ArchivoEndpoints.SseJob");
        // This channel is keyed by the job id, unlike the empresa-level channel of the archive
        // event stream.
        var channel = RedisCceJobEventPublisher.ChannelFor(jobId);
        await ArchivoSseHandler.StreamAsync(httpCtx, channel, type, logger, ct).ConfigureAwait(false);
    }
}
