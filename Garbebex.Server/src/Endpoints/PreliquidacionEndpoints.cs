/*
 * Exposes three period-scoped preliquidación routes per empresa: a POST that runs the calculation,
 * and two GETs that read the stored snapshot or its event list. Every handler first awaits the
 * shared empresa access guard and returns its error unchanged. It then validates the period with
 * TryParsePeriodo, and only after that calls IPreliquidacionService. The POST and the snapshot GET
 * both build their response through Shape, first fetching the SUNAT comparison and the previous
 * month's snapshot. The POST also blocks AUXILIARY callers before it checks the period or touches
 * the service.
 */
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using Garbebex.Auth.Endpoints;
using Garbebex.Domain.Preliquidaciones;
using Garbebex.Domain.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Garbebex.Server.Endpoints;

/// <summary>
/// Endpoints REST de preliquidación.
///
///   POST /empresas/{id:guid}/preliquidacion/{periodo}         → dispara cálculo + snapshot + evento
///   GET  /empresas/{id:guid}/preliquidacion/{periodo}         → devuelve snapshot vigente
///   GET  /empresas/{id:guid}/preliquidacion/{periodo}/events  → devuelve los eventos del período
///
/// Guards:
///   1. Path consumes pasan por <see cref="VaultEndpoints.TryRequireEmpresaAccessAsync"/>
///      (mismo modelo de guards path-scoped).
///   2. Roles AUXILIARY no pueden disparar POST — es read-only por design.
///   3. Period format YYYY-MM con off-month rechazado en 400.
/// </summary>
public static class PreliquidacionEndpoints
{
	/// <summary>
	/// Registers the three handlers. The id and periodo parameters bind from the route by name, and
	/// the repository and service parameters come from dependency injection.
	/// </summary>
	public static IEndpointRouteBuilder MapPreliquidacionEndpoints(this IEndpointRouteBuilder app)
	{
		app.MapPost("/empresas/{id:guid}/preliquidacion/{periodo}", PostCalcularAsync);
		app.MapGet("/empresas/{id:guid}/preliquidacion/{periodo}", GetSnapshotAsync);
		app.MapGet("/empresas/{id:guid}/preliquidacion/{periodo}/events", GetEventsAsync);
		return app;
	}

	/// <summary>
	/// Optional JSON body of the POST. When no body is sent, Force is treated as false.
	/// </summary>
	public sealed class CalcularRequest
	{
		public bool Force { get; init; }
	}

	private static async Task<IResult> PostCalcularAsync(
		HttpContext httpCtx,
		Guid id,
		string periodo,
		CalcularRequest? body,
		Garbebex.Auth.IUserEmpresaAccessRepository accessRepo,
		IPreliquidacionService svc,
		CancellationToken ct)
	{
		// The guard also returns the resolved empresaId, which is passed to CalcularAsync
		// alongside the route id. When access is false, errorResult holds the response to return.
		var (access, empresaId, errorResult) = await VaultEndpoints
			.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
			.ConfigureAwait(false);
		if (!access)
		{
			return errorResult!;
		}

		// The role check runs after the access guard, so a caller without access to the empresa
		// gets the guard's error rather than the 403 below.
		var role = RoleOf(httpCtx);
		if (!PuedeDispararCalculo(role))
		{
			return Results.Json(new { error = "rol_insuficiente", message = "AUXILIARY no puede disparar cálculos; es read-only" }, statusCode: StatusCodes.Status403Forbidden);
		}

		if (!TryParsePeriodo(periodo, out var per))
		{
			return PeriodoInvalido();
		}

		// The calculation result supplies the snapshot plus the event id and type, which only the
		// POST response includes.
		var calc = await svc.CalcularAsync(id, per, empresaId, force: body?.Force ?? false, ct).ConfigureAwait(false);
		var comparacion = await svc.ObtenerComparacionAsync(id, per, ct).ConfigureAwait(false);
		// AddMonths(-1) rolls over years, so a January period reads December of the previous year.
		// If no snapshot exists there, the carried-over credit is 0.
		var anterior = await svc.ObtenerAsync(id, per.AddMonths(-1), ct).ConfigureAwait(false);
		return Results.Ok(Shape(id, calc.Snapshot, comparacion, anterior?.CreditoFiscal ?? 0m, calc.EventId, calc.EventType));
	}

	private static async Task<IResult> GetSnapshotAsync(
		HttpContext httpCtx,
		Guid id,
		string periodo,
		Garbebex.Auth.IUserEmpresaAccessRepository accessRepo,
		IPreliquidacionService svc,
		CancellationToken ct)
	{
		var (access, _, errorResult) = await VaultEndpoints
			.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
			.ConfigureAwait(false);
		if (!access)
		{
			return errorResult!;
		}

		if (!TryParsePeriodo(periodo, out var per))
		{
			return PeriodoInvalido();
		}

		// A missing snapshot yields 404 with preliquidacion_no_calculada, because this GET never
		// starts a calculation.
		var snapshot = await svc.ObtenerAsync(id, per, ct).ConfigureAwait(false);
		if (snapshot is null)
		{
			return Results.Json(new { error = "preliquidacion_no_calculada", message = "no hay cálculo para el período " + periodo }, statusCode: StatusCodes.Status404NotFound);
		}

		var comparacion = await svc.ObtenerComparacionAsync(id, per, ct).ConfigureAwait(false);
		var anterior = await svc.ObtenerAsync(id, per.AddMonths(-1), ct).ConfigureAwait(false);
		// Unlike the POST, event_id and event_type stay null here.
		return Results.Ok(Shape(id, snapshot, comparacion, anterior?.CreditoFiscal ?? 0m));
	}

	private static async Task<IResult> GetEventsAsync(
		HttpContext httpCtx,
		Guid id,
		string periodo,
		Garbebex.Auth.IUserEmpresaAccessRepository accessRepo,
		IPreliquidacionService svc,
		CancellationToken ct)
	{
		var (access, _, errorResult) = await VaultEndpoints
			.TryRequireEmpresaAccessAsync(httpCtx, id, accessRepo, ct)
			.ConfigureAwait(false);
		if (!access)
		{
			return errorResult!;
		}

		if (!TryParsePeriodo(periodo, out var per))
		{
			return PeriodoInvalido();
		}

		var events = await svc.ObtenerEventosAsync(id, per, ct).ConfigureAwait(false);
		// Hashes are rendered as lowercase hex. Metadata, held as a JSON string, is parsed into a
		// JsonElement so that it is embedded as JSON rather than as an escaped string.
		var result = events.Select(e => new
		{
			e.Id,
			e.EventType,
			prev_hash = Convert.ToHexString(e.PrevHash).ToLowerInvariant(),
			curr_hash = Convert.ToHexString(e.CurrHash).ToLowerInvariant(),
			metadata = JsonSerializer.Deserialize<JsonElement>(e.Metadata),
			e.CreatedAt,
			e.CreatedBy,
		});
		return Results.Ok(new { empresa_id = id, periodo, events = result });
	}

	/// <summary>
	/// igv_a_pagar subtracts igv_compras and the previous period's credito_fiscal (the balance
	/// carried over) and is clamped at zero: ventas 100, compras 150 gives 0, not -50.
	/// comparacion_sunat is null when the comparison has no data.
	/// </summary>
	private static object Shape(
		Guid empresaId,
		Garbebex.Domain.Entities.Preliquidacion s,
		ComparacionSunat comparacion,
		decimal saldoAnterior,
		Guid? eventId = null,
		string? eventType = null) => new
		{
			empresa_id = empresaId,
			periodo = s.Periodo.ToString("yyyy-MM", CultureInfo.InvariantCulture),
			igv_compras = s.IgvCompras,
			igv_ventas = s.IgvVentas,
			credito_fiscal = s.CreditoFiscal,
			igv_a_pagar = Math.Max(s.IgvVentas - s.IgvCompras - saldoAnterior, 0m),
			renta_pago_a_cuenta = s.RentaPagoACuenta,
			coeficiente_renta = s.CoeficienteRenta,
			regimen_renta = s.RegimenRenta,
			fuente = s.Fuente,
			rules_version_used = s.RulesVersionUsed,
			observaciones = JsonSerializer.Deserialize<JsonElement>(s.Observaciones),
			comparacion_sunat = comparacion.HayDatos
				? new
				{
					conceptos = comparacion.Conceptos.Select(c => new
					{
						concepto = c.Concepto,
						casilla = c.Casilla,
						calculado = c.Calculado,
						propuesta = c.Propuesta,
						declarado = c.Declarado,
						dif_calc_propuesta = c.DifCalcPropuesta,
						dif_propuesta_declarado = c.DifPropuestaDeclarado,
					}),
				}
				: null,
			calculada_at = s.CalculadaAt,
			event_id = eventId,
			event_type = eventType,
		};

	/// <summary>
	/// Looks first for a claim literally named role and falls back to ClaimTypes.Role. With no user
	/// or neither claim, it returns null, which PuedeDispararCalculo lets through.
	/// </summary>
	private static string? RoleOf(HttpContext ctx) =>
		ctx.User?.FindFirst("role")?.Value
		?? ctx.User?.FindFirst(ClaimTypes.Role)?.Value;

	/// <summary>
	/// Solo AUXILIARY queda fuera de disparar cálculos; cualquier otro rol
	/// (incluido el rol ausente) pasa.
	/// </summary>
	internal static bool PuedeDispararCalculo(string? role) =>
		!string.Equals(role, "AUXILIARY", StringComparison.Ordinal);

	/// <summary>
	/// Requires exactly seven characters with a dash at index 4, so a one-digit month or an
	/// appended day is rejected before parsing. On any failure, periodo stays default.
	/// </summary>
	internal static bool TryParsePeriodo(string? raw, out DateOnly periodo)
	{
		periodo = default;
		if (string.IsNullOrWhiteSpace(raw) || raw.Length != 7 || raw[4] != '-')
		{
			return false;
		}

		// Append day 01; the exact parse rejects months outside 01..12.
		if (!DateOnly.TryParseExact(raw + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
		{
			return false;
		}

		// The result is pinned to day 1 of the month, which is the value the handlers pass to the
		// service and from which AddMonths(-1) derives the previous period.
		periodo = new DateOnly(parsed.Year, parsed.Month, 1);
		return true;
	}

	/// <summary>
	/// Shared 400 response for every handler whose period fails TryParsePeriodo.
	/// </summary>
	private static IResult PeriodoInvalido() =>
		Results.Json(new { error = "periodo_invalido", message = "periodo debe ser YYYY-MM con mes 01-12" }, statusCode: StatusCodes.Status400BadRequest);
}
