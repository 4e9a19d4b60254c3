/*
 * Holds the IGV and income-tax pre-settlement that the backend returns as JSON and
 * System.Text.Json maps onto these records through explicit property names. PreliquidacionDto
 * carries the totals plus a list of ObservacionDto notes and a ComparacionSunatDto whose rows
 * compare calculated, proposed and declared amounts per concept. Computed properties turn raw
 * values into UI labels and flags without touching the deserialized data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Preliquidacion
{
    /// <summary>
    /// Resultado de la preliquidacion IGV + Renta calculada por el backend.
    /// </summary>
    public sealed record PreliquidacionDto
    {
        [JsonPropertyName("empresa_id")]
        public Guid EmpresaId { get; init; }

        [JsonPropertyName("periodo")]
        public string Periodo { get; init; } = string.Empty;

        [JsonPropertyName("igv_compras")]
        public decimal IgvCompras { get; init; }

        [JsonPropertyName("igv_ventas")]
        public decimal IgvVentas { get; init; }

        [JsonPropertyName("credito_fiscal")]
        public decimal CreditoFiscal { get; init; }

        [JsonPropertyName("igv_a_pagar")]
        public decimal IgvAPagar { get; init; }

        [JsonPropertyName("renta_pago_a_cuenta")]
        public decimal RentaPagoACuenta { get; init; }

        /// <summary>
        /// Nullable, so a missing or null value stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("coeficiente_renta")]
        public decimal? CoeficienteRenta { get; init; }

        [JsonPropertyName("regimen_renta")]
        public string RegimenRenta { get; init; } = string.Empty;

        /// <summary>
        /// Keeps "SIRE" when the JSON omits this key.
        /// </summary>
        [JsonPropertyName("fuente")]
        public string Fuente { get; init; } = "SIRE";

        [JsonPropertyName("rules_version_used")]
        public string? RulesVersion { get; init; }

        /// <summary>
        /// The initializer leaves an empty list, not null, when the key is absent.
        /// </summary>
        [JsonPropertyName("observaciones")]
        public List<ObservacionDto> Observaciones { get; init; } = new();

        /// <summary>
        /// Like the list above, an absent key leaves an empty comparison with no concepts.
        /// </summary>
        [JsonPropertyName("comparacion_sunat")]
        public ComparacionSunatDto ComparacionSunat { get; init; } = new();

        [JsonPropertyName("calculada_at")]
        public DateTimeOffset CalculadaAt { get; init; }

        [JsonPropertyName("event_id")]
        public Guid? EventId { get; init; }

        [JsonPropertyName("event_type")]
        public string? EventType { get; init; }

        /// <summary>
        /// Etiqueta legible para mostrar el regimen en la UI.
        /// </summary>
        public string RegimenLabel => RegimenRenta switch
        {
            "COEFICIENTE" => "Coeficiente",
            "PORCENTAJE_FIJO" => "Porcentaje fijo (1.5%)",
            _ => RegimenRenta
        };
    }

    public sealed record ComparacionSunatDto
    {
        [JsonPropertyName("conceptos")]
        public List<ComparacionConceptoDto> Conceptos { get; init; } = new();
    }

    public sealed record ComparacionConceptoDto
    {
        [JsonPropertyName("concepto")]
        public string Concepto { get; init; } = string.Empty;

        [JsonPropertyName("casilla")]
        public string Casilla { get; init; } = string.Empty;

        [JsonPropertyName("calculado")]
        public decimal Calculado { get; init; }

        [JsonPropertyName("propuesta")]
        public decimal Propuesta { get; init; }

        [JsonPropertyName("declarado")]
        public decimal Declarado { get; init; }

        [JsonPropertyName("dif_calc_propuesta")]
        public decimal DifCalcPropuesta { get; init; }

        [JsonPropertyName("dif_propuesta_declarado")]
        public decimal DifPropuestaDeclarado { get; init; }

        /// <summary>
        /// A tolerance of 0.05 absorbs rounding: a difference of 0.05 gives false, while -0.06
        /// gives true.
        /// </summary>
        public bool CalcDifiere => Math.Abs(DifCalcPropuesta) > 0.05m;
        /// <summary>
        /// A declared amount of zero or less never flags, so Declarado 0 with a difference of 100
        /// still gives false.
        /// </summary>
        public bool DeclaradoDifiere => Declarado > 0m && Math.Abs(DifPropuestaDeclarado) > 0.05m;
    }

    public sealed record ObservacionDto
    {
        /// <summary>
        /// These keys are PascalCase, unlike the snake_case keys elsewhere, and default name
        /// matching is case-sensitive, so they must match the payload exactly.
        /// </summary>
        [JsonPropertyName("Codigo")]
        public string Codigo { get; init; } = string.Empty;

        [JsonPropertyName("Descripcion")]
        public string Descripcion { get; init; } = string.Empty;

        [JsonPropertyName("Severidad")]
        public string Severidad { get; init; } = "INFO";

        /// <summary>
        /// The ordinal comparison means "error" or "Error" yields false, and any severity other
        /// than these two sets neither flag.
        /// </summary>
        public bool EsError => Severidad == "ERROR";
        public bool EsWarning => Severidad == "WARNING";
    }
}
