/*
 * Turns the outcome of any API result into the Spanish message shown on the Archivo digital
 * screen. Only NetworkError also looks at the error code, to tell a timeout apart from a failed
 * connection.
 */
using System;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Archivo;

/// <summary>
/// Traducción de <see cref="GarbebexApiOutcome"/> a texto para la pantalla de Archivo digital.
/// </summary>
public static class HumanizeArchivoError
{
    public static string Map<T>(GarbebexApiResult<T> result)
    {
        // A null result throws instead of producing a message.
        ArgumentNullException.ThrowIfNull(result);

        // Arms are checked in order, so the timeout arm must stay above the plain NetworkError
        // arm. Outcomes not listed, such as RateLimited, CaptchaRequired, PortalChanged and
        // ServerError, get the generic server-error text.
        return result.Outcome switch
        {
            GarbebexApiOutcome.Ok => "OK",
            GarbebexApiOutcome.NetworkError when result.ErrorCode == "timeout" => "El servidor no respondió a tiempo. Reintentá.",
            GarbebexApiOutcome.NetworkError => "No se pudo conectar con el servidor local.",
            GarbebexApiOutcome.Unauthorized => "Sesión expirada. Volvé a iniciar sesión.",
            GarbebexApiOutcome.Forbidden => "No tenés acceso a esta empresa.",
            GarbebexApiOutcome.NotFound => "No se encontró el documento pedido.",
            GarbebexApiOutcome.BadRequest => "Filtro inválido — revisá fechas, montos y tipos.",
            GarbebexApiOutcome.Conflict => "Hay otra operación en curso para esta empresa. Reintentá en unos segundos.",
            GarbebexApiOutcome.SunatUnavailable => "SUNAT no responde. Reintentá más tarde.",
            _ => "Error del servidor. Reintentá.",
        };
    }
}
