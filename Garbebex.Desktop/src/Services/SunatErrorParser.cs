using System.Text.RegularExpressions;

namespace Garbebex.Desktop.Services;

/// <summary>
/// Separa el código SUNAT y su mensaje del motivo de fallo de un job SIRE ("1070 - texto",
/// "1070: texto"). Sin código numérico el código es "SUNAT" y el mensaje es el motivo, o si falta,
/// la descripción del estado del proceso.
/// </summary>
public static partial class SunatErrorParser
{
    public static (string Codigo, string Mensaje) Parse(string? lastFailReason, string? desEstadoProceso)
    {
        var match = CodigoMensaje().Match(lastFailReason ?? string.Empty);
        if (match.Success)
        {
            return (match.Groups[1].Value, match.Groups[2].Value.Trim());
        }

        var mensaje = !string.IsNullOrWhiteSpace(lastFailReason) ? lastFailReason.Trim()
            : !string.IsNullOrWhiteSpace(desEstadoProceso) ? desEstadoProceso.Trim()
            : "SUNAT rechazó la descarga.";
        return ("SUNAT", mensaje);
    }

    [GeneratedRegex(@"^\s*\[?(\d{3,5})\]?\s*[-:]\s*(\S.*)$", RegexOptions.Singleline)]
    private static partial Regex CodigoMensaje();
}
