/*
 * Serves the SIRE tray for one company under /empresas/{id}/sire. It reads counts, jobs and import
 * times from the local RCE and RVIE tables, and it enqueues import jobs only after taking a lock
 * per company, period and book code. It also edits one whitelisted field of a record with an audit
 * row in the same transaction, streams CSV or XLSX exports, and relays server-sent events. Every
 * handler first calls VaultEndpoints.TryRequireEmpresaAccessAsync and returns its result unchanged
 * when access is denied. Book names resolve through LibroCodes, and import and export share that
 * table.
 */
using System.Buffers;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Garbebex.Auth;
using Garbebex.Auth.Endpoints;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Export;
using Garbebex.Infrastructure.Persistence;
using Garbebex.Infrastructure.Sire;
using Garbebex.Server.Endpoints.Archivo;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Bandeja SIRE: 7 endpoints al mismo patrón que el resto de /empresas/{id}/*.
/// El back-end opera sobre las tablas materializadas locales
/// (rce_records/rvie_records) y encola las importaciones.
/// </summary>
public static class SireBandejaEndpoints
{
    // Mapeo libro solicitado → cod_libro.
    // RCE = 080000 compras; RVIE = 140000 ventas.
    private static readonly Dictionary<string, string> LibroCodes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["RCE"] = "080000",
            ["RVIE"] = "140000",
        };

    // Whitelist de campos editables; el resto → 422.
    private static readonly string[] RceEditableFields =
        ["razon_social_emisor", "excluido_credito"];

    /// <summary>
    /// Only the customer name is editable on RVIE records. Matching is ordinal, so the field name
    /// must match in case.
    /// </summary>
    private static readonly string[] RvieEditableFields =
        ["razon_social_cliente"];

    /// <summary>
    /// ExportAsync compares this to the code resolved from LibroCodes to choose the RCE query and
    /// columns, so it must equal the dictionary's RCE value.
    /// </summary>
    private const string LibroRce = "080000";
    private const string LibroRvie = "140000";

    /// <summary>
    /// The :guid constraints mean a request with a non-GUID id, jobId or recordId segment matches
    /// none of these routes. The builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapSireBandejaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/empresas/{id:guid}/sire/list", GetListAsync);
        app.MapPost("/empresas/{id:guid}/sire/import", PostImportAsync);
        app.MapGet("/empresas/{id:guid}/sire/jobs/{jobId:guid}", GetJobAsync);
        app.MapPost("/empresas/{id:guid}/sire/refresh", PostRefreshAsync);
        app.MapPatch("/empresas/{id:guid}/sire/records/{recordId:guid}",
            PatchRecordAsync);
        app.MapGet("/empresas/{id:guid}/sire/export", ExportAsync);
        app.MapGet("/empresas/{id:guid}/sire/events", GetEventsAsync);
        return app;
    }

    // ------------------------------------------------------------------
    // 1. GET .../sire/list?periodo=YYYYMM
    // ------------------------------------------------------------------
    private static async Task<IResult> GetListAsync(
        HttpContext httpCtx,
        Guid id,
        string? periodo,
        GarbebexDbContext db,
        IUserEmpresaAccessRepository accessRepo,
        CancellationToken ct)
    {
        // Access is checked before any input validation, so a caller without access gets the
        // access result even when periodo is malformed.
        var (ok, _, accessResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
                   .ConfigureAwait(false);
        if (!ok) return accessResult!;

        if (!EsPeriodoValido(periodo))
            return PeriodoInvalido();

        // Counts only rows of this company and period. RCE and RVIE are counted in separate
        // queries.
        var rceCount = await db.RceRecords
            .CountAsync(r => r.EmpresaId == id && r.PerTributario == periodo, ct)
            .ConfigureAwait(false);

        var rvieCount = await db.RvieRecords
            .CountAsync(r => r.EmpresaId == id && r.PerTributario == periodo, ct)
            .ConfigureAwait(false);

        // Jobs for the period come back newest first. The snake_case names in the projection
        // become the JSON property names.
        var jobs = await db.SireJobs
            .Where(j => j.EmpresaId == id && j.PerTributario == periodo)
            .OrderByDescending(j => j.CreatedAt)
            .Select(j => new
            {
                j.Id,
                cod_libro = j.CodLibro,
                cod_estado_proceso = j.CodEstadoProceso,
                num_ticket = j.NumTicket,
                fail_count = j.FailCount,
                updated_at = j.UpdatedAt,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The cast to a nullable type makes MaxAsync return null when the period has no import
        // logs, instead of failing on an empty sequence.
        var lastRce = await db.RceImportLogs
            .Where(l => l.EmpresaId == id && l.PerTributario == periodo)
            .MaxAsync(l => (DateTimeOffset?)l.ImportedAt, ct)
            .ConfigureAwait(false);

        var lastRvie = await db.RvieImportLogs
            .Where(l => l.EmpresaId == id && l.PerTributario == periodo)
            .MaxAsync(l => (DateTimeOffset?)l.ImportedAt, ct)
            .ConfigureAwait(false);

        // If only RVIE has imports, the RVIE time is used. last_import_at is null only when
        // neither book has any.
        var lastImportAt = Max(lastRce, lastRvie);

        return Results.Ok(new
        {
            empresa_id = id,
            periodo,
            rce_count = rceCount,
            rvie_count = rvieCount,
            last_import_at = lastImportAt,
            jobs,
        });
    }

    // ------------------------------------------------------------------
    // 2. POST .../sire/import
    // ------------------------------------------------------------------
    public sealed class ImportRequest
    {
        /// <summary>
        /// Must be six digit characters (YYYYMM), or the request gets a 400.
        /// </summary>
        public string? Periodo { get; init; }
        /// <summary>
        /// Book names are RCE or RVIE in any case. Duplicates are not removed, so each entry makes
        /// its own lock attempt.
        /// </summary>
        public List<string>? Libros { get; init; }
    }

    /// <summary>
    /// Import and refresh both delegate to EnqueueImportsAsync with prioridadAlta set to true.
    /// </summary>
    private static Task<IResult> PostImportAsync(
        HttpContext httpCtx,
        Guid id,
        ImportRequest body,
        IUserEmpresaAccessRepository accessRepo,
        ISireImportLock locks,
        ISireJobQueue queue,
        CancellationToken ct)
        => EnqueueImportsAsync(httpCtx, id, body, accessRepo, locks, queue,
                               prioridadAlta: true, ct);

    // Botón manual: corre ya (Alta).
    private static Task<IResult> PostRefreshAsync(
        HttpContext httpCtx,
        Guid id,
        ImportRequest body,
        IUserEmpresaAccessRepository accessRepo,
        ISireImportLock locks,
        ISireJobQueue queue,
        CancellationToken ct)
        => EnqueueImportsAsync(httpCtx, id, body, accessRepo, locks, queue,
                               prioridadAlta: true, ct);

    /// <summary>
    /// Every entry is validated before any lock is touched, so a bad book returns 400 without side
    /// effects. Each resolved book then either gets a lock and a queued job or is recorded as a
    /// conflict. The response is 409 when nothing was enqueued and 202 otherwise, even on partial
    /// success.
    /// </summary>
    private static async Task<IResult> EnqueueImportsAsync(
        HttpContext httpCtx,
        Guid id,
        ImportRequest body,
        IUserEmpresaAccessRepository accessRepo,
        ISireImportLock locks,
        ISireJobQueue queue,
        bool prioridadAlta,
        CancellationToken ct)
    {
        var (ok, _, accessResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
                   .ConfigureAwait(false);
        if (!ok) return accessResult!;

        // body?.Periodo also covers a null body, because a null period fails the check.
        if (!EsPeriodoValido(body?.Periodo))
            return PeriodoInvalido();

        // body! is sound here because a valid period implies that body is not null.
        if (body!.Libros is null || body.Libros.Count == 0)
            return Results.Json(
                new { error = "libros_requerido", message = "indicar al menos un libro: RCE y/o RVIE" },
                statusCode: StatusCodes.Status400BadRequest);

        // Normaliza a códigos internos antes de tocar locks/colas: rechaza
        // libros desconocidos con 400 sin mutar estado.
        var resolved = new List<(string Nombre, string Codigo)>();
        foreach (var libro in body.Libros)
        {
            // Null entries and names missing from LibroCodes stop the whole request.
            if (libro is null || !LibroCodes.TryGetValue(libro, out var codigo))
                return Results.Json(
                    new { error = "libro_invalido", message = $"libro no soportado: {libro}. Use RCE o RVIE." },
                    statusCode: StatusCodes.Status400BadRequest);
            // For example, "rvie" resolves to ("RVIE", "140000"). The uppercased name is what the
            // response shows.
            resolved.Add((libro.ToUpperInvariant(), codigo));
        }

        var enqueued = new List<object>();
        var conflicts = new List<object>();

        foreach (var (nombre, cod) in resolved)
        {
            // The id is generated before locking. The same value is passed as the lock owner,
            // placed in the queued job and returned as job_id.
            var jobId = Guid.NewGuid();
            var acquired = await locks
                .TryAcquireAsync(id, body.Periodo!, cod, jobId.ToString(), ct)
                .ConfigureAwait(false);

            // A held lock only skips this book; the remaining books are still tried.
            if (!acquired)
            {
                conflicts.Add(new { libro = nombre, motivo = "in_flight" });
                continue;
            }

            // EmpresaId and JobId travel in the job as strings.
            var job = new RceImportJob
            {
                Version = 1,
                JobId = jobId.ToString(),
                EmpresaId = id.ToString(),
                Libro = cod,
                Periodo = body.Periodo!,
            };

            // Picks the high or normal queue from the flag passed by the route handler.
            if (prioridadAlta) await queue.EnqueueHighAsync(job, ct).ConfigureAwait(false);
            else await queue.EnqueueNormalAsync(job, ct).ConfigureAwait(false);

            enqueued.Add(new { libro = nombre, estado = "enqueued", job_id = jobId });
        }

        // For example, with Libros ["RCE","RVIE"] and only RCE locked, the result is 202 with one
        // enqueued and one conflict. If both are locked, it is 409.
        if (enqueued.Count == 0)
            return Results.Json(
                new
                {
                    empresa_id = id,
                    periodo = body.Periodo,
                    error = "import_en_vuelo",
                    conflicts,
                },
                statusCode: StatusCodes.Status409Conflict);

        return Results.Json(
            new { empresa_id = id, periodo = body.Periodo, enqueued, conflicts },
            statusCode: StatusCodes.Status202Accepted);
    }

    // ------------------------------------------------------------------
    // 3. GET .../sire/jobs/{jobId}
    // ------------------------------------------------------------------
    private static async Task<IResult> GetJobAsync(
        HttpContext httpCtx,
        Guid id,
        Guid jobId,
        GarbebexDbContext db,
        IUserEmpresaAccessRepository accessRepo,
        CancellationToken ct)
    {
        var (ok, _, accessResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
                   .ConfigureAwait(false);
        if (!ok) return accessResult!;

        // Filtering on both the company and the job id means a job of another company gives the
        // same 404 as a missing one.
        var job = await db.SireJobs
            .Where(j => j.EmpresaId == id && j.Id == jobId)
            .Select(j => new
            {
                j.Id,
                cod_libro = j.CodLibro,
                periodo = j.PerTributario,
                cod_estado_proceso = j.CodEstadoProceso,
                des_estado_proceso = j.DesEstadoProceso,
                num_ticket = j.NumTicket,
                fail_count = j.FailCount,
                last_fail_reason = j.LastFailReason,
                created_at = j.CreatedAt,
                updated_at = j.UpdatedAt,
            })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (job is null)
            return Results.Json(
                new { error = "job_no_encontrado", message = "job pendiente o inexistente para esta empresa" },
                statusCode: StatusCodes.Status404NotFound);

        return Results.Ok(job);
    }

    // ------------------------------------------------------------------
    // 4. PATCH .../sire/records/{recordId}
    // ------------------------------------------------------------------
    public sealed class PatchRequest
    {
        /// <summary>
        /// The name of the column to edit, compared ordinally after trimming.
        /// </summary>
        public string? Field { get; init; }
        /// <summary>
        /// The new value as text. Null is allowed and clears the name fields.
        /// </summary>
        public string? Value { get; init; }
    }

    /// <summary>
    /// Looks up recordId in RCE first and then in RVIE, checks the field against that table's
    /// whitelist, and applies the change. The update and its audit row are committed together.
    /// </summary>
    private static async Task<IResult> PatchRecordAsync(
        HttpContext httpCtx,
        Guid id,
        Guid recordId,
        PatchRequest body,
        GarbebexDbContext db,
        IUserEmpresaAccessRepository accessRepo,
        CancellationToken ct)
    {
        // userId is kept for the audit row written after the update.
        var (ok, userId, accessResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
                   .ConfigureAwait(false);
        if (!ok) return accessResult!;

        if (string.IsNullOrWhiteSpace(body?.Field))
            return Results.Json(
                new { error = "field_requerido", message = "indicar el campo a editar" },
                statusCode: StatusCodes.Status400BadRequest);

        // Trimming allows " razon_social_emisor ", but "Razon_Social_Emisor" is still rejected
        // with 422 because the comparison is ordinal.
        var field = body!.Field!.Trim();
        var newValue = body.Value;

        // The transaction opens before the lookups. The early 404 and 422 returns dispose it
        // uncommitted, so nothing is written.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        string eventType, oldValue;

        // If the id exists in RCE, RVIE is never queried.
        RceRecord? rceRecord = await db.RceRecords
            .FirstOrDefaultAsync(r => r.EmpresaId == id && r.Id == recordId, ct)
            .ConfigureAwait(false);

        if (rceRecord is not null)
        {
            if (!Array.Exists(RceEditableFields,
                    f => StringComparer.Ordinal.Equals(f, field)))
                return CampoNoEditable(RceEditableFields);

            // Only "true" (trimmed, any case) sets the flag. Null, empty or "yes" all set false.
            // newValue is then rewritten to the canonical "true" or "false", so the audit and the
            // response show the stored value; for example, " TRUE " becomes "true".
            if (string.Equals(field, "excluido_credito", StringComparison.Ordinal))
            {
                oldValue = rceRecord.ExcluidoCredito ? "true" : "false";
                rceRecord.ExcluidoCredito =
                    string.Equals(newValue?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                newValue = rceRecord.ExcluidoCredito ? "true" : "false";
            }
            else
            {
                // The name is stored as sent, without trimming. A null value clears it.
                oldValue = rceRecord.RazonSocialEmisor;
                rceRecord.RazonSocialEmisor = newValue;
            }

            eventType = "RCE_RECORD_PATCHED";
        }
        else
        {
            RvieRecord? rvieRecord = await db.RvieRecords
                .FirstOrDefaultAsync(r => r.EmpresaId == id && r.Id == recordId, ct)
                .ConfigureAwait(false);
            if (rvieRecord is null)
                return Results.Json(
                    new { error = "record_no_encontrado", message = "comprobante inexistente para esta empresa" },
                    statusCode: StatusCodes.Status404NotFound);

            if (!Array.Exists(RvieEditableFields,
                    f => StringComparer.Ordinal.Equals(f, field)))
                return CampoNoEditable(RvieEditableFields);

            oldValue = rvieRecord.RazonSocialCliente;
            rvieRecord.RazonSocialCliente = newValue;
            eventType = "RVIE_RECORD_PATCHED";
        }

        // The update is saved before the audit insert, inside the same transaction. If the insert
        // throws, the commit is never reached and disposal rolls the update back.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        await InsertPatchAuditAsync(
                db, eventType, id, userId, recordId, field, oldValue, newValue, ct)
            .ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);

        // new_value echoes the canonical value for excluido_credito, not the raw input.
        return Results.Ok(new { id = recordId, field, old_value = oldValue, new_value = newValue });
    }

    /// <summary>
    /// The 422 lists the fields allowed for the table where the record was found.
    /// </summary>
    private static IResult CampoNoEditable(string[] editable)
        => Results.Json(
            new { error = "field_not_editable", editable },
            statusCode: StatusCodes.Status422UnprocessableEntity);

    // Registra la edición en sol_events.
    private static async Task InsertPatchAuditAsync(
        GarbebexDbContext db,
        string eventType,
        Guid empresaId,
        Guid userId,
        Guid recordId,
        string field,
        string? oldValue,
        string? newValue,
        CancellationToken ct)
    {
        // The payload is serialized to a JSON string and cast with ::jsonb in the SQL.
        var payload = JsonSerializer.Serialize(new
        {
            id = recordId,
            field,
            old_value = oldValue,
            new_value = newValue,
        });

        var prevHash = new string('0', 64);

        // The {0}..{6} placeholders are sent as parameters, not spliced into the SQL text. The
        // statement runs in the transaction opened by PatchRecordAsync.
        await db.Database.ExecuteSqlRawAsync(
            """
            INSERT INTO garbebex_core.sol_events
                (event_type, empresa_id, user_id, payload, created_at, prev_hash, hash)
            VALUES ({0}, {1}, {2}, {3}::jsonb, {4}, {5}, {6})
            """,
            new object[]
            {
                eventType, empresaId, userId, payload, DateTimeOffset.UtcNow,
                prevHash, prevHash,
            },
            ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // 5. GET .../sire/export?periodo=YYYYMM&libro=RCE|RVIE&format=csv|xlsx
    // ------------------------------------------------------------------
    private static readonly string[] RceHeaderCols =
    [
        "numero_comprobante", "fecha_emision", "ruc_emisor", "razon_social_emisor",
        "tipo_comprobante", "moneda", "tipo_cambio",
        "base_imponible_gravada", "igv", "isc", "total",
    ];

    /// <summary>
    /// This column order must match the twelve cells yielded by WriteRvieCellsAsync. RceHeaderCols
    /// matches the eleven cells of WriteRceCellsAsync in the same way.
    /// </summary>
    private static readonly string[] RvieHeaderCols =
    [
        "numero_comprobante", "fecha_emision", "ruc_cliente", "razon_social_cliente",
        "tipo_comprobante", "moneda", "tipo_cambio",
        "base_imponible_gravada", "base_imponible_exonerada", "base_imponible_inafecta",
        "igv", "total",
    ];

    /// <summary>
    /// Validates access, then periodo, then format, then libro. The first failure decides the
    /// response.
    /// </summary>
    private static async Task<IResult> ExportAsync(
        HttpContext httpCtx,
        Guid id,
        string? periodo,
        string? libro,
        string? format,
        GarbebexDbContext db,
        IUserEmpresaAccessRepository accessRepo,
        IXlsxStreamExporter xlsx,
        CancellationToken ct)
    {
        var (ok, _, accessResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
                   .ConfigureAwait(false);
        if (!ok) return accessResult!;

        if (!EsPeriodoValido(periodo))
            return PeriodoInvalido();

        // format defaults to csv and is case-insensitive, so "XLSX" is accepted.
        var fmt = (format ?? "csv").ToLowerInvariant();
        if (fmt != "csv" && fmt != "xlsx")
            return Results.Json(
                new { error = "formato_no_soportado", message = "format debe ser 'csv' o 'xlsx'" },
                statusCode: StatusCodes.Status400BadRequest);

        // A missing libro becomes "", which is not in LibroCodes and yields 400.
        if (!LibroCodes.TryGetValue(libro ?? "", out var libroCod))
            return Results.Json(
                new { error = "libro_invalido", message = "indicar libro=RCE o libro=RVIE" },
                statusCode: StatusCodes.Status400BadRequest);

        var isRce = libroCod == LibroRce;
        var header = isRce ? RceHeaderCols : RvieHeaderCols;
        var sheet = isRce ? "RCE" : "RVIE";
        // For example, libro=rce&periodo=202401 gives the file name rce-202401.csv or
        // rce-202401.xlsx.
        var baseName = $"{(isRce ? "rce" : "rvie")}-{periodo}";

        // The enumerable is lazy. The database query runs only when the response stream starts
        // reading rows.
        IAsyncEnumerable<string[]> cells = isRce
            ? WriteRceCellsAsync(db, id, periodo!, ct)
            : WriteRvieCellsAsync(db, id, periodo!, ct);

        return fmt == "csv"
            ? StreamCsv($"{baseName}.csv", header, cells)
            : Results.Stream(
                stream => xlsx.WriteAsync(stream, sheet, header, cells, ct),
                contentType: "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                fileDownloadName: $"{baseName}.xlsx");
    }

    /// <summary>
    /// Streams the period's RCE rows ordered by emission date and then number, so repeated exports
    /// list the rows in the same order. AsNoTracking keeps the streamed entities out of the change
    /// tracker.
    /// </summary>
    private static async IAsyncEnumerable<string[]> WriteRceCellsAsync(
        GarbebexDbContext db, Guid empresaId, string periodo,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var r in db.RceRecords.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == periodo)
            .OrderBy(r => r.FechaEmision)
            .ThenBy(r => r.NumeroComprobante)
            .AsAsyncEnumerable().WithCancellation(ct).ConfigureAwait(false))
        {
            // Dates use the invariant yyyy-MM-dd format, a null issuer name becomes an empty cell,
            // and Dec renders the amounts.
            yield return
            [
                r.NumeroComprobante, r.FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.RucEmisor, r.RazonSocialEmisor ?? string.Empty, r.TipoComprobante,
                r.Moneda, Dec(r.TipoCambio),
                Dec(r.BaseImponibleGravada), Dec(r.Igv), Dec(r.Isc), Dec(r.Total),
            ];
        }
    }

    /// <summary>
    /// Same as the RCE stream, but a null customer RUC or name becomes an empty cell, and the
    /// exempt and unaffected bases are added.
    /// </summary>
    private static async IAsyncEnumerable<string[]> WriteRvieCellsAsync(
        GarbebexDbContext db, Guid empresaId, string periodo,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var r in db.RvieRecords.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId && r.PerTributario == periodo)
            .OrderBy(r => r.FechaEmision)
            .ThenBy(r => r.NumeroComprobante)
            .AsAsyncEnumerable().WithCancellation(ct).ConfigureAwait(false))
        {
            yield return
            [
                r.NumeroComprobante, r.FechaEmision.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.RucCliente ?? string.Empty, r.RazonSocialCliente ?? string.Empty, r.TipoComprobante,
                r.Moneda, Dec(r.TipoCambio),
                Dec(r.BaseImponibleGravada), Dec(r.BaseImponibleExonerada),
                Dec(r.BaseImponibleInafecta), Dec(r.Igv), Dec(r.Total),
            ];
        }
    }

    /// <summary>
    /// Writes the header line and then one line per row, escaping each cell through Csv. The header
    /// cells are written without escaping.
    /// </summary>
    private static IResult StreamCsv(string fileName, string[] header, IAsyncEnumerable<string[]> rows)
        => Results.Stream(
            async stream =>
            {
                // UTF8Encoding(false) = sin BOM.
                await using var w = new StreamWriter(stream, new UTF8Encoding(false));
                // The header constants contain no commas or quotes, so they need no quoting.
                await w.WriteLineAsync(string.Join(',', header)).ConfigureAwait(false);
                await foreach (var row in rows.ConfigureAwait(false))
                    await w.WriteLineAsync(string.Join(',', row.Select(Csv))).ConfigureAwait(false);
                // Flushes buffered lines before the writer is disposed at the end of the delegate.
                await w.FlushAsync().ConfigureAwait(false);
            },
            contentType: "text/csv",
            fileDownloadName: fileName);

    /// <summary>
    /// A cell containing a comma, a quote, CR or LF must be quoted.
    /// </summary>
    private static readonly SearchValues<char> CsvSpecial = SearchValues.Create(",\"\n\r");

    /// <summary>
    /// Cells without special characters pass through unchanged. Otherwise quotes are doubled and
    /// the cell is wrapped, so a,"b becomes "a,""b".
    /// </summary>
    private static string Csv(string? s)
    {
        // Null and empty strings both become an empty cell.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        if (!s.AsSpan().ContainsAny(CsvSpecial)) return s;
        return "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// The invariant culture always writes '.' as the decimal separator, and decimal keeps its
    /// scale, so 1234.50m gives "1234.50". Null gives an empty cell.
    /// </summary>
    private static string Dec(decimal? d) => d?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    // ------------------------------------------------------------------
    // 6. GET .../sire/events
    // ------------------------------------------------------------------
    private static async Task GetEventsAsync(
        HttpContext httpCtx,
        Guid id,
        IUserEmpresaAccessRepository accessRepo,
        IServiceProvider services,
        CancellationToken ct)
    {
        // This handler returns Task rather than IResult, so a denied-access result must be
        // executed on the context by hand.
        var (ok, _, accessResult) =
            await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
                   .ConfigureAwait(false);

        if (!ok)
        {
            await accessResult!.ExecuteAsync(httpCtx).ConfigureAwait(false);
            return;
        }

        // The logger is resolved from the provider on each request, under a fixed category name.
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("SireBandejaEndpoints.SseEvents");
        // Relays messages from this company's pub channel to the client until the stream ends or
        // ct is cancelled.
        await ArchivoSseHandler.StreamAsync(httpCtx, RedisKeys.PubChannel(id), null, logger, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------
    private static bool EsPeriodoValido(string? periodo)
        => periodo is { Length: 6 } && periodo.All(char.IsDigit);

    /// <summary>
    /// This is the shared 400 for any periodo rejected by EsPeriodoValido, which requires exactly
    /// six characters that char.IsDigit accepts, such as 202401.
    /// </summary>
    private static IResult PeriodoInvalido()
        => Results.Json(
            new { error = "periodo_invalido", message = "periodo debe ser YYYYMM" },
            statusCode: StatusCodes.Status400BadRequest);

    /// <summary>
    /// Returns the later of two optional times, treating null as absent. Max(null, t) is t, and
    /// Max(null, null) is null.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        return a > b ? a : b;
    }
}
