namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Compara la preliquidación calculada por Garbebex contra las casillas oficiales del
/// F621 que SUNAT tiene registradas (espejadas desde SIRE):
/// CasillasSunat = PROPUESTA precargada de SUNAT; DDJJ Declaradas = lo que el
/// cliente efectivamente transmitió.
///
/// Por declaración de seguridad CR2-1 la Propuesta
/// manda sobre lo calculado. Flujos del contador:
///  - Calculado, sin Propuesta/Declarado: estimación propia, solo cálculo.
///  - Tiene Propuesta, sin Declarado: propone migrar a la Propuesta de SUNAT
///    (warning; el operador decide explícitamente).
///  - Tiene Propuesta y Declarado: valida que el cliente haya declarado lo que
///    SUNAT propone; sugiere corregir (info).
///  - Sin casillas: mostrar estado vacío.
///
/// Solo IGV: es el eje del F621 (compras, ventas y crédito fiscal). Se listan las
/// casillas que SUNAT reportó. Tolerancia S/ 0.02 ante redondeos.
/// </summary>
public static class CasillasComparador
{
    /// <summary>
    /// Matched case-insensitively against a box's section; the box number must match exactly.
    /// </summary>
    public const string SeccionVentas = "Ventas";
    public const string SeccionCompras = "Compras";

    /// <summary>Casilla F621 del IGV débito de ventas (régimen general).</summary>
    public const string CasillaIgvDebito = "131";

    /// <summary>Casilla F621 del IGV crédito de compras (régimen general).</summary>
    public const string CasillaIgvCredito = "178";

    /// <summary>
    /// Differences up to 0.02 inclusive count as rounding and raise no observation.
    /// </summary>
    private const decimal Tolerancia = 0.02m;

    public static ComparacionSunat Comparar(
        decimal calculadoIgvVentas,
        decimal calculadoIgvCompras,
        IReadOnlyList<CasillaSunat>? casillas)
    {
        // Null and empty are treated alike: a single INFO note and no rows.
        if (casillas is null || casillas.Count == 0)
        {
            return new ComparacionSunat(
                HayDatos: false,
                Conceptos: Array.Empty<ComparacionConcepto>(),
                Observaciones: new List<Observacion>
                {
                    new("SIN_CASILLAS_SUNAT",
                        "No hay casillas F621 de SUNAT capturadas para el período: no se puede " +
                        "comparar contra la propuesta/declaración. Sincronizá la Bandeja SIRE.",
                        "INFO")
                });
        }

        var conceptos = new List<ComparacionConcepto>();
        var observaciones = new List<Observacion>();

        // Sales is checked before purchases, so rows and observations always come out in that
        // order.
        AgregarConcepto(conceptos, observaciones, casillas,
            concepto: "IGV débito (ventas)",
            seccion: SeccionVentas,
            casilla: CasillaIgvDebito,
            calculado: calculadoIgvVentas);

        AgregarConcepto(conceptos, observaciones, casillas,
            concepto: "IGV crédito (compras)",
            seccion: SeccionCompras,
            casilla: CasillaIgvCredito,
            calculado: calculadoIgvCompras);

        // Boxes present but neither IGV box reported still yields HayDatos false, with no
        // observation.
        return new ComparacionSunat(
            HayDatos: conceptos.Count > 0,
            Conceptos: conceptos,
            Observaciones: observaciones);
    }

    private static void AgregarConcepto(
        List<ComparacionConcepto> conceptos,
        List<Observacion> observaciones,
        IReadOnlyList<CasillaSunat> casillas,
        string concepto,
        string seccion,
        string casilla,
        decimal calculado)
    {
        // Only the first box matching section and number is used; later duplicates are ignored.
        var fila = Buscar(casillas, seccion, casilla);
        if (fila is null) return; // SUNAT no reportó esta casilla

        // Positive means the calculation exceeds the proposal, e.g. 1000.05 - 1000.00 = 0.05,
        // which is flagged.
        var difCalc = calculado - fila.Propuesta;
        var difDecl = fila.Propuesta - fila.Declarado;

        conceptos.Add(new ComparacionConcepto(
            concepto, casilla, calculado, fila.Propuesta, fila.Declarado, difCalc, difDecl));

        if (Math.Abs(difCalc) > Tolerancia)
        {
            observaciones.Add(new Observacion(
                "CALC_DIFIERE_PROPUESTA",
                $"{concepto}: Garbebex calculó S/ {calculado:N2} pero SUNAT propone S/ {fila.Propuesta:N2} " +
                $"(diferencia S/ {difCalc:N2}). Revisá que la descarga SIRE esté completa.",
                "WARNING"));
        }

        // A filed amount of zero or less is read as not yet filed, so the proposal-versus-filed
        // check is skipped.
        if (fila.Declarado > 0 && Math.Abs(difDecl) > Tolerancia)
        {
            observaciones.Add(new Observacion(
                "PROPUESTA_DIFIERE_DDJJ",
                $"{concepto}: SUNAT propone S/ {fila.Propuesta:N2} pero se declaró S/ {fila.Declarado:N2} " +
                $"(diferencia S/ {difDecl:N2}).",
                "INFO"));
        }
    }

    private static CasillaSunat? Buscar(IReadOnlyList<CasillaSunat> casillas, string seccion, string casilla) =>
        casillas.FirstOrDefault(c =>
            string.Equals(c.Seccion, seccion, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Casilla, casilla, StringComparison.Ordinal));
}
