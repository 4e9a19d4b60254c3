using System;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Preliquidacion;

/// <summary>
/// Traducción de <see cref="GarbebexApiOutcome"/> y del payload de error
/// (<c>periodo_cerrado</c>) a texto en español rioplatense.
/// </summary>
public static class HumanizePreliquidacionError
{
    /// <summary>
    /// Devuelve el texto humanizado para el resultado recibido.
    /// </summary>
    /// <param name="result">Resultado devuelto por la API.</param>
    /// <returns>String en español rioplatense.</returns>
    public static string Map<T>(GarbebexApiResult<T> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A null ErrorMessage becomes empty, so Contains never throws and the check is simply
        // false.
        string payload = result.ErrorMessage ?? string.Empty;
        // A Conflict whose payload carries "periodo_cerrado" (case-sensitive match) gets its own
        // message; any other Conflict falls through to the generic retry text below.
        bool periodoCerrado = result.Outcome == GarbebexApiOutcome.Conflict
                              && (payload.Contains("periodo_cerrado", StringComparison.Ordinal));

        // This check must run before the switch, since the switch would map every Conflict to the
        // retry message.
        if (periodoCerrado)
        {
            return "Período cerrado — no se puede recalcular.";
        }

        // Any outcome not listed here, including server errors, gets the generic server-error
        // text.
        return result.Outcome switch
        {
            GarbebexApiOutcome.Ok => "OK",
            GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local.",
            GarbebexApiOutcome.Unauthorized => "Sesión expirada. Volvé a iniciar sesión.",
            GarbebexApiOutcome.Forbidden => "No tenés acceso a esta empresa.",
            GarbebexApiOutcome.NotFound => "Todavía no se calculó este período.",
            GarbebexApiOutcome.BadRequest => "Período inválido — elegí un mes válido.",
            GarbebexApiOutcome.Conflict => "Conflicto al calcular. Reintentá en unos segundos.",
            _ => "Error del servidor. Reintentá.",
        };
    }
}
