using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garbebex.Auth.Validation;

/// <summary>
/// Validador puro de SignupOwnerRequest. Devuelve un diccionario campo → mensaje
/// localizado al español (coherente con SignupValidator existente). Método public static
/// sin dependencias DB o red — testable aislado.
///
/// Reglas (alineadas con contrato §3.1 de api-contrato-cliente-garbebex.md):
/// - email: no vacío, max 255, formato RFC 5322 simplificado.
/// - password: reutiliza exactamente las reglas de PasswordPolicy para mantener
///   consistencia con el resto del stack (ADR-016 decisión 2).
/// - nombre: no vacío, entre 1 y 100 caracteres tras trim. Este campo alimenta
///   WORKSPACE_NAME como perfil base del estudio, con override posterior por
///   companies.business_name (§4.6).
/// - nombreEstudio: no vacío, entre 1 y 200 caracteres tras trim, va a
///   companies.business_name.
///
/// Detalle HTTP: el llamador (HttpEndpoints, endpoint POST /signup) debe
/// convertir el resultado no vacío en HTTP 400 con ApiErrorResponse.
/// </summary>
public static class SignupOwnerValidator
{
    public const int EmailMaxLength = 255;
    public const int NombreMinLength = 1;
    public const int NombreMaxLength = 100;
    public const int NombreEstudioMinLength = 1;
    public const int NombreEstudioMaxLength = 200;

    // Regex compilado con timeout para evitar catastrophic backtracking — las cadenas
    // ofensivas (adversarial attempts) se cortan a 100ms en lugar de paralizar el thread.
    private static readonly Regex EmailPattern = new(
        @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Valida un SignupOwnerRequest y retorna un diccionario campo → mensaje de error.
    /// Vacío cuando todos los campos pasan validación. El llamador lo mapea a HTTP 400.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Validate(Garbebex.Auth.Models.SignupOwnerRequest req)
    {
        // Ordinal keys, with at most one message per field, as later assignments for a field
        // replace earlier ones.
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);

        // A null body returns only the "request" key and checks no field.
        if (req is null)
        {
            errors["request"] = "body requerido";
            return errors;
        }

        // Values are trimmed before checking, so surrounding spaces neither fail nor count toward
        // length.
        var email = req.Email?.Trim();
        if (string.IsNullOrEmpty(email))
        {
            errors["email"] = "email requerido";
        }
        else if (email.Length > EmailMaxLength)
        {
            // The length check comes before the regex, so over-long input never reaches the
            // matcher.
            errors["email"] = string.Format(CultureInfo.InvariantCulture, "email no puede exceder {0} caracteres", EmailMaxLength);
        }
        else if (!EmailPattern.IsMatch(email))
        {
            errors["email"] = "email formato inválido";
        }

        // Password is not trimmed; spaces count toward length, and null gives "password
        // requerido".
        var passwordError = PasswordPolicy.Validate(req.Password);
        if (passwordError is not null) errors["password"] = passwordError;

        var nombre = req.Nombre?.Trim();
        // After trimming, the length is at least 1, so the min check can fail only if
        // NombreMinLength is raised.
        if (string.IsNullOrEmpty(nombre))
        {
            errors["nombre"] = "nombre requerido";
        }
        else if (nombre.Length < NombreMinLength || nombre.Length > NombreMaxLength)
        {
            errors["nombre"] = string.Format(CultureInfo.InvariantCulture, "nombre debe tener entre {0} y {1} caracteres", NombreMinLength, NombreMaxLength);
        }

        // Same rules as nombre but with a 200 limit; the key "nombreEstudio" matches the JSON
        // field name.
        var nombreEstudio = req.NombreEstudio?.Trim();
        if (string.IsNullOrEmpty(nombreEstudio))
        {
            errors["nombreEstudio"] = "nombreEstudio requerido";
        }
        else if (nombreEstudio.Length < NombreEstudioMinLength || nombreEstudio.Length > NombreEstudioMaxLength)
        {
            errors["nombreEstudio"] = string.Format(CultureInfo.InvariantCulture, "nombreEstudio debe tener entre {0} y {1} caracteres", NombreEstudioMinLength, NombreEstudioMaxLength);
        }

        return errors;
    }
}
