namespace Garbebex.Domain.DataSource;

/// <summary>
/// Tipo de comprobante desde perspectiva GARBEBEX (no SUNAT).
/// </summary>
public enum TipoOperacion
{
    /// <summary>Factura/recibo de compra (gasto) — afecta crédito fiscal IGV.</summary>
    Compra,

    /// <summary>Factura de venta (ingreso) — afecta débito fiscal IGV.</summary>
    Venta,
}
