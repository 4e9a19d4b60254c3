/*
 * Checks ArchivoQueryValidator. It returns one error code per bad field, in a fixed order, and
 * reports nothing for a valid query.
 */
using Garbebex.Domain.ArchivoDigital;

namespace Garbebex.Infrastructure.Tests.Domain;

public class ArchivoQueryValidatorTests
{
    [Fact]
    public void Reports_each_bad_field_and_accepts_a_valid_query()
    {
        // A four-digit RUC, an end before the start, a one-character type, an unknown signature
        // status and an unaccepted currency each give one code. The expected order is not the
        // order of the parameters.
        var bad = new ArchivoQuery(RucEmisor: "2060", FechaDesde: new DateOnly(2026, 5, 1), FechaHasta: new DateOnly(2026, 4, 1),
            Tipos: new[] { "01", "1" }, Moneda: "EUR", SignatureStatus: new[] { "OK" });
        Assert.Equal(new[] { "ruc_invalido", "rango_invertido", "tipo_invalido", "estado_invalido", "moneda_invalida" },
            ArchivoQueryValidator.Validate(bad).Select(e => e.Code));

        // The range spans fourteen months, so the only code reported is the one for a range over a
        // year.
        var tooLong = new ArchivoQuery(FechaDesde: new DateOnly(2025, 1, 1), FechaHasta: new DateOnly(2026, 3, 1));
        Assert.Equal("rango_excede_anio", Assert.Single(ArchivoQueryValidator.Validate(tooLong)).Code);

        // An eleven-digit RUC, two-digit types and PEN pass, and fields left unset raise no error.
        Assert.Empty(ArchivoQueryValidator.Validate(new ArchivoQuery("20601234567", Tipos: new[] { "01", "07" }, Moneda: "PEN")));
    }
}
