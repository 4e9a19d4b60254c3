/*
 * Builds the query string for a paged list request from optional filter values. ToQueryString
 * starts with the paging pair, then appends one key=value pair for each filter that is set, and
 * joins them with "&". Text and amount values are escaped with Uri.EscapeDataString. Unset, null
 * or empty filters add nothing, so an empty filter yields only "page=…&pageSize=…".
 */
using System;
using System.Collections.Generic;

namespace Garbebex.Desktop.Models.Archivo;

/// <summary>
/// Filtros leídos del panel al disparar <c>ArchivoListViewModel.LoadAsync</c>
/// y convertidos a query string contra el endpoint <c>GET /comprobantes</c>.
/// Todos los campos son opcionales.
/// </summary>
public sealed record ArchivoFilter
{
    public string?                  RucEmisor         { get; init; }
    public DateOnly?                FechaDesde        { get; init; }
    public DateOnly?                FechaHasta        { get; init; }
    public IReadOnlyList<string>?   Tipos             { get; init; }
    public string?                  Serie             { get; init; }
    public decimal?                 MontoMin          { get; init; }
    public decimal?                 MontoMax          { get; init; }
    public string?                  Moneda            { get; init; }
    public bool                     MostrarRechazados { get; init; }

    public string ToQueryString(int page, int pageSize)
    {
        // Paging parameters come first and are not checked, so zero or negative values are sent as
        // given.
        var parts = new List<string> { $"page={page}", $"pageSize={pageSize}" };

        if (!string.IsNullOrEmpty(RucEmisor))
            parts.Add("rucEmisor=" + System.Uri.EscapeDataString(RucEmisor));

        if (FechaDesde.HasValue)
            parts.Add($"fechaDesde={FechaDesde.Value:yyyy-MM-dd}");

        if (FechaHasta.HasValue)
            parts.Add($"fechaHasta={FechaHasta.Value:yyyy-MM-dd}");

        // A null or empty list adds nothing; otherwise "tipo" repeats once per entry, e.g.
        // ["01","03"] gives "tipo=01&tipo=03".
        if (Tipos is { Count: > 0 })
        {
            foreach (var t in Tipos)
                parts.Add("tipo=" + System.Uri.EscapeDataString(t));
        }

        if (!string.IsNullOrEmpty(Serie))
            parts.Add("serie=" + System.Uri.EscapeDataString(Serie));

        // Invariant culture keeps a dot decimal separator whatever the machine's culture, e.g.
        // 1234.5 is sent as "1234.5", not "1234,5".
        if (MontoMin.HasValue)
            parts.Add("montoMin=" + System.Uri.EscapeDataString(MontoMin.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        if (MontoMax.HasValue)
            parts.Add("montoMax=" + System.Uri.EscapeDataString(MontoMax.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        if (!string.IsNullOrEmpty(Moneda))
            parts.Add("moneda=" + System.Uri.EscapeDataString(Moneda));

        // When set, all three signature statuses are requested explicitly; when unset, no
        // signatureStatus parameter is sent at all.
        if (MostrarRechazados)
        {
            parts.Add("signatureStatus=VALID");
            parts.Add("signatureStatus=INVALID");
            parts.Add("signatureStatus=UNVERIFIED");
        }

        // With page 2, pageSize 50 and only Serie "F001" set, the result is
        // "page=2&pageSize=50&serie=F001".
        return string.Join("&", parts);
    }
}
