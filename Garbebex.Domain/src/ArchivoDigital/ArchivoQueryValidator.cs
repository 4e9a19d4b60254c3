using System.Linq;

namespace Garbebex.Domain.ArchivoDigital;

/// <summary>
/// Validador de <see cref="ArchivoQuery"/> — sin DB, sin DI. Replica constraints del SQL
/// <c>archivo_local_v_list_paginado.sql</c> en C# defensivo (la DB es append-only; aún si row tiene
/// valores fuera de rango no bloqueamos resultado, sólo validamos query input).
/// </summary>
public static class ArchivoQueryValidator
{
    /// <summary>
    /// Collects every failure instead of stopping at the first, so one call reports all bad fields.
    /// An empty list means the query is accepted.
    /// </summary>
    public static IReadOnlyList<ArchivoQueryValidationError> Validate(ArchivoQuery query)
    {
        var errors = new List<ArchivoQueryValidationError>();

        // RucEmisor: si presente, 11 dígitos numéricos
        if (!string.IsNullOrEmpty(query.RucEmisor))
        {
            // Null or empty RUC means "no filter" and is never checked.
            if (query.RucEmisor.Length != 11 || !query.RucEmisor.All(char.IsDigit))
            {
                errors.Add(new ArchivoQueryValidationError("rucEmisor", "ruc_invalido", "RUC debe tener 11 dígitos numéricos"));
            }
        }

        // Rango de fechas: fechaDesde <= fechaHasta, exactamente 1 año máximo
        if (query.FechaDesde is not null && query.FechaHasta is not null)
        {
            // The range is checked only when both ends are given. An open-ended range is never
            // limited in length.
            if (query.FechaDesde > query.FechaHasta)
            {
                errors.Add(new ArchivoQueryValidationError("fechaDesde", "rango_invertido", "fechaDesde debe ser <= fechaHasta"));
            }
            else if (query.FechaHasta.Value.ToDateTime(TimeOnly.MinValue) - query.FechaDesde.Value.ToDateTime(TimeOnly.MinValue) > ArchivoQuery.RangoMaximo)
            {
                errors.Add(new ArchivoQueryValidationError("fechaHasta", "rango_excede_anio", "Rango de fechas no puede exceder 1 año"));
            }
        }

        // Tipos: cada item debe estar en set válido
        if (query.Tipos is not null && query.Tipos.Count > 0)
        {
            // Each bad item gets its own entry, so a repeated invalid value is reported once per
            // occurrence. Matching is exact and case-sensitive, so "01" passes and "1" does not.
            foreach (var tipo in query.Tipos)
            {
                if (!ArchivoQuery.TiposValidos.Contains(tipo))
                {
                    errors.Add(new ArchivoQueryValidationError("tipo", "tipo_invalido", $"Tipo '{tipo}' no es válido. Válidos: {string.Join(",", ArchivoQuery.TiposValidos)}"));
                }
            }
        }

        // SignatureStatus: cada item debe estar en set válido {VALID, INVALID, UNVERIFIED}
        if (query.SignatureStatus is not null && query.SignatureStatus.Count > 0)
        {
            // Only the values the client sent are checked. The VALID default from
            // EffectiveSignatureStatus is never validated here.
            foreach (var estado in query.SignatureStatus)
            {
                if (!ArchivoQuery.SignatureStatusValidos.Contains(estado))
                {
                    errors.Add(new ArchivoQueryValidationError("signatureStatus", "estado_invalido", $"signatureStatus '{estado}' no es válido. Válidos: {string.Join(",", ArchivoQuery.SignatureStatusValidos)}"));
                }
            }
        }

        // Monedas
        if (!string.IsNullOrEmpty(query.Moneda) && !ArchivoQuery.MonedasValidas.Contains(query.Moneda))
        {
            errors.Add(new ArchivoQueryValidationError("moneda", "moneda_invalida", $"Moneda '{query.Moneda}' no es válida. Válidos: {string.Join(",", ArchivoQuery.MonedasValidas)}"));
        }

        // Montos: no negativos, MinMax válido
        if (query.MontoMin is { } mMin && mMin < 0m) errors.Add(new ArchivoQueryValidationError("montoMin", "monto_negativo", "montoMin no puede ser negativo"));
        // Both negatives and an inverted pair can be reported together for the same query.
        if (query.MontoMax is { } mMax && mMax < 0m) errors.Add(new ArchivoQueryValidationError("montoMax", "monto_negativo", "montoMax no puede ser negativo"));
        if (query.MontoMin is not null && query.MontoMax is not null && query.MontoMin > query.MontoMax)
        {
            errors.Add(new ArchivoQueryValidationError("montoMin", "rango_invertido", "montoMin debe ser <= montoMax"));
        }

        // q (full-text) sin soporte — sólo warning forward-compat
        if (!string.IsNullOrEmpty(query.FullText))
        {
            // This entry does not block the query. Callers must treat this code as a warning and
            // not reject the request because the list is non-empty.
            errors.Add(new ArchivoQueryValidationError("q", "feature_pending_story_0071", "Full-text search aún no implementado. Llega en STORY-0071. Usar filtros RUC/serie/numero por ahora."));
        }

        return errors;
    }
}
