using System;
using System.Globalization;

namespace Garbebex.Auth.Validation;

/// <summary>
/// Política de password compartida — vive acá (Garbebex.Auth) en vez de Garbebex.Runtime para que
/// GarbebexAdminService pueda reutilizar el mismo Validate sin depender de Runtime (que a su vez
/// refiere a GarbebexAdminService y generaría un ciclo). Runtime mantiene un wrapper que delega
/// a este helper, de modo que constantes y firma pública se preservan tal cual.
///
/// Reglas (alineadas con ADR-016 decisión 2 — "Política de passwords"):
/// min 12, max 256, requiere mayúscula + minúscula + dígito + símbolo. Pensadas para el
/// signup universal: el primer usuario hereda la misma seguridad que recibirá una cuenta
/// creada por admin con caso borde social (ADR-015 EXAMEN 4).
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;
    public const int MaxLength = 256;

    // Set de símbolos imprimibles ASCII que el resto del stack ya acepta como especial.
    private const string SymbolChars = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

    /// <summary>
    /// Devuelve null si la password es válida; un mensaje user-facing describiendo la regla
    /// rechazada si no. Firma preservada de la versión original en Runtime.SignupLogic.
    /// </summary>
    public static string? Validate(string password)
    {
        // Checks run in order and stop at the first failure, so the user sees one rule at a time.
        if (string.IsNullOrEmpty(password)) return "password requerido";
        // Length counts UTF-16 code units, so a non-BMP character such as an emoji counts as 2.
        if (password.Length < MinLength) return string.Format(CultureInfo.InvariantCulture, "password debe tener al menos {0} caracteres", MinLength);
        if (password.Length > MaxLength) return string.Format(CultureInfo.InvariantCulture, "password no puede exceder {0} caracteres", MaxLength);
        var hasUpper = false;
        var hasLower = false;
        var hasDigit = false;
        var hasSymbol = false;
        foreach (var ch in password)
        {
            // Only ASCII letters and digits count. Accented letters like 'Ñ' or 'é' and non-ASCII
            // symbols meet no rule, so "Ñandú" adds nothing toward the class checks.
            if (ch >= 'A' && ch <= 'Z') hasUpper = true;
            else if (ch >= 'a' && ch <= 'z') hasLower = true;
            else if (ch >= '0' && ch <= '9') hasDigit = true;
            else if (SymbolChars.Contains(ch, StringComparison.Ordinal)) hasSymbol = true;
        }
        // Example: "Abcdefghijk1" has length 12 and upper, lower and digit but no symbol, so it
        // fails on the symbol rule.
        if (!hasUpper) return "password debe incluir al menos una letra mayúscula";
        if (!hasLower) return "password debe incluir al menos una letra minúscula";
        if (!hasDigit) return "password debe incluir al menos un dígito";
        if (!hasSymbol) return "password debe incluir al menos un símbolo (!@#$% etc)";
        return null;
    }
}
