namespace Garbebex.Domain.Preliquidaciones;

/// <summary>
/// Códigos canónicos de <see cref="Observacion"/>. Strings stable: cambiar valor es breaking para cliente.
/// </summary>
public static class ObservacionCodigos
{
    /// <summary>
    /// SIRE no respondió con data — preliquidación basada exclusivamente en XML/CCE cache.
    /// Severidad: Warning.
    /// </summary>
    public const string SinDatosSire = "SIN_DATOS_SIRE";

    /// <summary>
    /// Compras con monto total > 0 pero todos los <c>ComprobanteEstandar.Igv</c> son <c>0</c> o null.
    /// Típico de exportación exenta o data legacy incompleta. Severidad: Info.
    /// </summary>
    public const string SinIgv = "SIN_IGV";

    /// <summary>
    /// <c>IgvCalculado ≠ IgvSunat</c> por más de un <c>Centavo</c>, o excede max SUNAT. Severidad: Warning.
    /// </summary>
    public const string IgvCalculoInconsistente = "IGV_CALCULO_INCONSISTENTE";

    /// <summary>
    /// <c>IgvSunat &gt; IgvCalculado</c> — SUNAT registró más IGV que el XML agregado. Severidad: Warning.
    /// </summary>
    public const string IgvVentasMayor = "IGV_VENTAS_MAYOR";

    /// <summary>
    /// RER/RMT/NRUS: cero ventas u otros ingresos en el mes.
    /// </summary>
    public const string SinIngresosMes = "SIN_INGRESOS_MES";

    /// <summary>
    /// Ingresos brutos anuales superan el tope anual del régimen RER o RUS.
    /// </summary>
    public const string RegimenExcedeTope = "REGIMEN_EXCEDE_TOPE";

    /// <summary>
    /// RMT: ingresos proyectados anuales superan 300 UIT.
    /// </summary>
    public const string RmtSobreLimite = "RMT_SOBRE_LIMITE_300UIT";

    /// <summary>
    /// NRUS: el contribuyente paga cuota fija sin IGV — no debe calcularse IGV.
    /// </summary>
    public const string IgvNoAplicaNrus = "IGV_NO_APLICA_NRUS";

    /// <summary>
    /// SUNAT propuso DDJJ pero no devolvió significativo IGV/Renta en casillas (todos 0 o vacíos).
    /// Hipótesis: periodo sin movimiento o response malformada de SUNAT.
    /// </summary>
    public const string SinCasillasSunat = "SIN_CASILLAS_SUNAT";

    /// <summary>
    /// El cálculo GARBEBEX difiere del valor que devolvió ProponerDDJJ en más del umbral aceptable.
    /// Severidad: Warning. Activa CalcDifierePropuesta y CalcDiffPct en el snapshot.
    /// </summary>
    public const string CalcDifierePropuesta = "CALC_DIFIERE_PROPUESTA";

    /// <summary>
    /// SUNAT ya calculó — y discrepó con — la propuesta: su borrador (<c>ProponerDDJJ</c>, persistido
    /// en GARBEBEX al importar SIRE) difiere del impuesto que declaró GARBEBEX. Esto ES la materialización de
    /// la discrepancia GARBEBEX↔SUNAT: el cálculo de GARBEBEX no coincidió con el del propio SUNAT.
    /// Comparación de la propuesta SUNAT vs el cálculo de GARBEBEX. Severidad: Warning.
    /// </summary>
    public const string PropuestaDifiereDdjj = "PROPUESTA_DIFIERE_DDJJ";

    /// <summary>
    /// Compras excluidas del crédito fiscal IGV por vínculo DNG con SUNAT.
    /// </summary>
    public const string CreditoFiscalExcluido = "CREDITO_FISCAL_EXCLUIDO_DNG";

    /// <summary>
    /// Empresa con operaciones mixtas (gravadas + exportación/exonerada) —
    /// crédito fiscal IGV prorrateado por coeficiente Art. 23. Virtual de
    /// Cuando empresa.operaciones_mixtas = true. Severidad: INFO.
    /// </summary>
    public const string CreditoFiscalProrrateado = "CREDITO_FISCAL_PRORRATEADO";

    /// <summary>
    /// Saldo a favor arrastrado del período anterior para descontar IGV. Severidad: INFO.
    /// </summary>
    public const string SaldoAFavorArrastrado = "SALDO_A_FAVOR_ARRASTRADO";

    /// <summary>
    /// Compras excluidas del crédito fiscal IGV por marcación manual del dueño
    /// (<c>COMPRA_SIN_DERECHO</c>). Severidad: INFO.
    /// </summary>
    public const string CreditoFiscalExcluidoManual = "CREDITO_FISCAL_EXCLUIDO_MANUAL";

    /// <summary>
    /// ContextoRubro agrícola (Ley 31556) aplicado a la empresa. Severidad: INFO.
    /// </summary>
    public const string ContextoRubroLey31556 = "CONTEXTO_RUBRO_LEY_31556";

    /// <summary>
    /// ContextoRegion Amazonia aplicado automáticamente por el delegate — UIT amazónica,
    /// vencimientos PDT Renta override, IGV exonerado. Severidad: INFO.
    /// </summary>
    public const string ContextoRegionAmazonia = "CONTEXTO_REGION_AMAZONIA";

    /// <summary>
    /// ContextoRegion Loreto aplicado automáticamente por el delegate — Ley 27037,
    /// IGV exonerado, exoneración región. Severidad: INFO.
    /// </summary>
    public const string ContextoRegionLoreto = "CONTEXTO_REGION_LORETO";

    /// <summary>
    /// Calendario de vencimientos IGV/IR — informativo. Constante preservada para uso futuro.
    /// </summary>
    public const string VencimientoDeclaracion = "VENCIMIENTO_DECLARACION";

    /// <summary>
    /// Compras leídas de caché local (<c>compras_snapshot.json</c>) porque SUNAT caído
    /// o timeout. Feed defense: la propuesta DDJJ puede estar degraded
    /// respecto a la data fresca. Severidad: INFO.
    /// </summary>
    public const string FuenteFallbackCache = "FUENTE_FALLBACK_CACHE";
}

/// <summary>
/// Severidad canónica de <see cref="Observacion"/>. String literal — no enum para preservar
/// compatibilidad con JSON serializado en SQLite blob (mirror de la SQL impl).
/// </summary>
public static class ObservacionSeveridad
{
    /// <summary>
    /// These literals are stored inside serialized JSON. Changing a value makes older rows
    /// unreadable as that severity.
    /// </summary>
    public const string Info = "INFO";
    public const string Warning = "WARNING";
    public const string Error = "ERROR";
}
