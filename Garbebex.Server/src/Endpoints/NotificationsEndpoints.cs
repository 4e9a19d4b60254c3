/*
 * Minimal API handlers for a per-company notification center: they list that company's SUNAT
 * notifications, mark one as read, and report SUNAFIL registry status. Each handler first calls
 * VaultEndpoints.TryRequireEmpresaAccessAsync and returns its failure result unchanged when access
 * is denied. Marking a notification as read saves the ReadAt change first. It then appends a
 * NOTIFICATION_READ row to garbebex_core.sol_events with raw SQL.
 */
using System.Text.Json;
using Garbebex.Auth;
using Garbebex.Auth.Endpoints;
using Garbebex.Domain.Entities;
using Garbebex.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Endpoints del Notification Center. Composición por empresa
/// — los datos vienen de las notificaciones SUNAT y de sunafil_registros.
/// </summary>
public static class NotificationsEndpoints
{
    /// <summary>
    /// The {id:guid} route constraint means requests whose id is not a GUID do not match these
    /// routes at all.
    /// </summary>
    public static IEndpointRouteBuilder MapNotificationsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/empresas/{id:guid}/notifications", GetListAsync);
        app.MapPost("/empresas/{id:guid}/notifications/{notifId:guid}/mark-read", MarkReadAsync);
        app.MapGet("/empresas/{id:guid}/sunafil/estado", GetSunafilEstadoAsync);
        return app;
    }

    /// <summary>
    /// Filtering by tipo is optional. The unread filter applies only when it is true, so false and
    /// null both return read and unread items.
    /// </summary>
    private static async Task<IResult> GetListAsync(
        HttpContext httpCtx,
        Guid id,
        string? tipo,
        bool? unread,
        int? page,
        int? pageSize,
        GarbebexDbContext db,
        IUserEmpresaAccessRepository accessRepo,
        CancellationToken ct)
    {
        var (ok, _, fail) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct);
        if (!ok) return fail;

        // A page below 1 becomes 1, and pageSize is limited to 1–200. For example, page=3 and
        // pageSize=20 skip 40 rows and take 20, while pageSize=500 becomes 200.
        var p = Math.Max(1, page ?? 1);
        var ps = Math.Clamp(pageSize ?? 50, 1, 200);

        var q = db.SunatNotifications.AsNoTracking().Where(n => n.EmpresaId == id);
        if (!string.IsNullOrWhiteSpace(tipo))
        {
            // The stored Tipo is compared against the upper-cased value, so only upper-case stored
            // values can match.
            var tipoUp = tipo.ToUpperInvariant();
            q = q.Where(n => n.Tipo == tipoUp);
        }
        if (unread == true) q = q.Where(n => n.ReadAt == null);

        // The total is counted over the filtered query before paging, so it reflects every
        // matching row, not just the current page.
        var total = await q.CountAsync(ct);
        var items = await q.OrderByDescending(n => n.DetectedAt)
            .Skip((p - 1) * ps).Take(ps)
            .Select(n => new
            {
                id = n.Id, numero_notif = n.NumeroNotif, fecha_emision = n.FechaEmision,
                tipo = n.Tipo, asunto = n.Asunto, descripcion = n.Descripcion, pdf_url = n.PdfUrl,
                deadline_at = n.DeadlineAt, detected_at = n.DetectedAt, read_at = n.ReadAt,
            })
            .ToListAsync(ct);

        return Results.Ok(new { empresa_id = id, page = p, page_size = ps, total, items });
    }

    private static async Task<IResult> MarkReadAsync(
        HttpContext httpCtx, Guid id, Guid notifId,
        GarbebexDbContext db, IUserEmpresaAccessRepository accessRepo, CancellationToken ct)
    {
        var (ok, userId, fail) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct);
        if (!ok) return fail;

        // The query also filters on EmpresaId, so a notification belonging to another company
        // returns 404 even though the caller has access to id.
        var notif = await db.SunatNotifications.FirstOrDefaultAsync(n => n.Id == notifId && n.EmpresaId == id, ct);
        if (notif is null)
            return Results.NotFound(new { error = "notification_not_found" });

        // When the notification is already read, the existing timestamp is returned without saving
        // and without writing a second audit row.
        if (notif.ReadAt is not null)
            return Results.Ok(new { id = notif.Id, read_at = notif.ReadAt }); // idempotente

        notif.ReadAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);

        // Registro de la lectura en garbebex_core.sol_events (bitácora append-only, nullable empresa_id).
        await InsertReadAuditAsync(db, id, userId, notifId, ct);

        return Results.Ok(new { id = notif.Id, read_at = notif.ReadAt });
    }

    private static async Task<IResult> GetSunafilEstadoAsync(
        HttpContext httpCtx, Guid id,
        GarbebexDbContext db, IUserEmpresaAccessRepository accessRepo, CancellationToken ct)
    {
        var (ok, _, fail) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct);
        if (!ok) return fail;

        // Rows are sorted newest first by DetectedAt, which is why First() in each group below
        // yields the latest estado for each tipo_registro.
        var registros = await db.SunafilRegistros.AsNoTracking()
            .Where(r => r.EmpresaId == id)
            .OrderByDescending(r => r.DetectedAt)
            .Select(r => new
            {
                tipo_registro = r.TipoRegistro, per_tributario = r.PerTributario, estado = r.Estado,
                ultima_actualizacion = r.UltimaActualizacion, detected_at = r.DetectedAt,
            })
            .ToListAsync(ct);

        // Agrupado por tipo_registro (el último por empresa+tipo).
        var porTipo = registros
            .GroupBy(r => r.tipo_registro)
            .ToDictionary(g => g.Key, g => g.First().estado);

        // The response carries both the per-type summary map and the full list of registros.
        return Results.Ok(new { empresa_id = id, estados = porTipo, registros });
    }

    /// <summary>
    /// ExecuteSqlRawAsync turns the {0}–{6} placeholders into parameters. The payload carries only
    /// the notification id, cast to jsonb inside the statement.
    /// </summary>
    private static async Task InsertReadAuditAsync(
        GarbebexDbContext db, Guid empresaId, Guid userId, Guid notifId, CancellationToken ct)
    {
        // garbebex_core.sol_events columns: event_type character varying NOT NULL,
        // empresa_id uuid (nullable!), user_id uuid, payload jsonb NOT NULL,
        // created_at timestamptz, prev_hash text, hash text NOT NULL.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            notification_id = notifId,
        });
        // The same 64-character string of '0' is written to both prev_hash and hash for every read
        // event.
        var zeroHash = new string('0', 64);
        await db.Database.ExecuteSqlRawAsync(
            "INSERT INTO garbebex_core.sol_events (event_type, empresa_id, user_id, payload, created_at, prev_hash, hash) VALUES ({0}, {1}, {2}, {3}::jsonb, {4}, {5}, {6})",
            new object[] { "NOTIFICATION_READ", empresaId, userId, payload, DateTimeOffset.UtcNow, zeroHash, zeroHash },
            ct);
    }
}
