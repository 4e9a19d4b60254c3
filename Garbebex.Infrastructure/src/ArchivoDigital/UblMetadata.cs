namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Campos comunes extraídos de un comprobante UBL 2.1.
/// </summary>
public sealed record UblMetadata(
    string TipoComprobante,
    string Serie,
    int Numero,
    DateOnly FechaEmision,
    string RucEmisor,
    string? RazonSocialEmisor,
    string? RucReceptor,
    string? DocumentoReceptor,
    string Moneda,
    decimal MontoTotal);
