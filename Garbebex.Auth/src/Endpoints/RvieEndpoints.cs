/*
 * Returns one page of a company's RVIE records for a period, gated by the same company-access
 * check the vault endpoints use. It validates the period as six digits and turns page and pageSize
 * into a bounded limit and offset. It counts all matching rows, then fetches the page. The
 * response echoes the effective paging values with a fixed projection of each record.
 */
using Garbebex.Domain;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Garbebex.Auth.Endpoints;

/// <summary>
/// GET /empresas/{id}/rvie/{periodo}?page=&amp;pageSize= (OWNER o AccessTo(id); ownership del tenant).
/// </summary>
public static class RvieEndpoints
{
    private const int MaxPageSize = 5000;

    public static IEndpointRouteBuilder MapRvieEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/empresas/{id:guid}/rvie/{periodo}", GetRvieByPeriodoAsync);
        return app;
    }

    private static async Task<IResult> GetRvieByPeriodoAsync(
        HttpContext httpCtx,
        Guid id,
        string periodo,
        IRvieRecordRepository rvieRepo,
        IUserEmpresaAccessRepository accessRepo,
        int? page,
        int? pageSize,
        CancellationToken cancellationToken)
    {
        // On denial the helper's prepared result is returned as-is; only the allowed flag and deny
        // result are used.
        var (allowed, _, deny) = await VaultEndpoints.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, cancellationToken)
            .ConfigureAwait(false);
        if (!allowed)
            return deny!;

        // Six ASCII-looking digits in YYYYMM shape pass, so 202403 is accepted while 2024-03 gets
        // a 400.
        if (periodo.Length != 6 || !periodo.All(char.IsDigit))
        {
            return TypedResults.Json(new { error = "periodo_invalido", message = "periodo debe ser YYYYMM" }, statusCode: 400);
        }

        // Defaults are 50 for size and 1 for page, with size clamped to 1..5000 and page floored
        // at 1. For example, page=2 and pageSize=25 give offset 25, and pageSize=9000 becomes
        // 5000.
        var size = Math.Clamp(pageSize ?? 50, 1, MaxPageSize);
        var pageNum = Math.Max(page ?? 1, 1);
        var offset = (pageNum - 1) * size;

        // The count ignores paging, so total stays the same on every page of the same period.
        var total = await rvieRepo.CountByPeriodoAsync(id, periodo, cancellationToken).ConfigureAwait(false);
        var rows = await rvieRepo.GetByPeriodoAsync(id, periodo, size, offset, cancellationToken).ConfigureAwait(false);

        return TypedResults.Ok(new
        {
            empresaId = id,
            periodo,
            page = pageNum,
            pageSize = size,
            total,
            records = rows.Select(r => new
            {
                r.Id,
                r.NumeroComprobante,
                r.FechaEmision,
                r.RucCliente,
                r.RazonSocialCliente,
                r.TipoComprobante,
                r.Moneda,
                r.TipoCambio,
                r.BaseImponibleGravada,
                r.BaseImponibleExonerada,
                r.BaseImponibleInafecta,
                r.Igv,
                r.Total,
            }),
        });
    }
}
