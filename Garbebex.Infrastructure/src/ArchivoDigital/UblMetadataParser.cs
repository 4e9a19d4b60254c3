using System.Globalization;
using System.Xml.Linq;
using Garbebex.Domain.ArchivoDigital;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Error al parsear el XML UBL. Lleva el campo fallido para que el caller pueda
/// mapearlo a un <c>Status='METADATA_*'</c> en el resultado de ingesta.
/// </summary>
public sealed class UblMetadataException : Exception
{
    public string Field { get; }

    public UblMetadataException(string field, string message) : base(message)
    {
        Field = field;
    }
}

/// <summary>
/// Parser de metadata UBL 2.1. SUNAT publica el XML del comprobante con
/// namespaces específicos al tipo de documento (Invoice vs CreditNote vs
/// DebitNote). Para la extracción de campos comunes (ID, IssueDate, supplier,
/// customer, monto), los elementos `cbc` y `cac` son idénticos en los tres.
///
/// El parser usa el nombre local del root element para detectar el tipo
/// (01/03/07/08) y luego extrae los campos comunes.
/// </summary>
public sealed class UblMetadataParser : IUblMetadataParser
{
    private readonly ILogger<UblMetadataParser> _logger;

    public UblMetadataParser(ILogger<UblMetadataParser> logger)
    {
        _logger = logger;
    }

    // UBL 2.1 estándar (SUNAT)
    private static readonly XNamespace NsCbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace NsCac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    public UblMetadata Parse(byte[] xmlBytes)
    {
        if (xmlBytes is null || xmlBytes.Length == 0)
        {
            throw new UblMetadataException("payload", "XML vacío");
        }

        XDocument doc;
        try
        {
            using var ms = new MemoryStream(xmlBytes);
            doc = XDocument.Load(ms);
        }
        catch (Exception ex)
        {
            throw new UblMetadataException("xml_parse", $"XML malformado: {ex.Message}");
        }

        var root = doc.Root ?? throw new UblMetadataException("root", "Sin elemento raíz");

        // Serie-Numero
        var idStr = ChildVal(root, NsCbc + "ID")
            ?? throw new UblMetadataException("ID", "cbc:ID requerido");
        // The split is on the first dash, so "F001-123" gives serie "F001" and numero 123.
        var (serie, numero) = SplitSerieNumero(idStr);

        // IssueDate
        var dateStr = ChildVal(root, NsCbc + "IssueDate")
            ?? throw new UblMetadataException("IssueDate", "cbc:IssueDate requerido");
        // Only the exact yyyy-MM-dd form is accepted; a timestamp or time-zone suffix is rejected.
        if (!DateOnly.TryParseExact(dateStr, "yyyy-MM-dd", out var fecha))
        {
            throw new UblMetadataException("IssueDate", $"fecha invalida: '{dateStr}'");
        }

        // Tipo de documento (depende del root + InvoiceTypeCode)
        var tipo = DetectTipoComprobante(root);

        // Supplier (emisor)
        var supplier = root.Element(NsCac + "AccountingSupplierParty")
            ?? throw new UblMetadataException("AccountingSupplierParty", "cac:AccountingSupplierParty requerido");
        var rucEmisor = ExtractPartyId(supplier)
            ?? throw new UblMetadataException("supplier_ruc", "RUC emisor no encontrado");
        var razonEmisor = ExtractPartyName(supplier);

        // Customer (receptor) — opcional. CPEs de boleta a consumidor final
        // pueden no traer cac:AccountingCustomerParty. Tratamos null.
        var customer = root.Element(NsCac + "AccountingCustomerParty");
        string? rucReceptor = null, docReceptor = null;
        if (customer is not null)
        {
            // Only the first PartyIdentification is read; a missing schemeID is treated like any
            // non-RUC scheme and lands in DocumentoReceptor.
            var (id, scheme) = ExtractPartyIdWithScheme(customer);
            if (id is not null)
            {
                // schemeID=6 = RUC; otros (1=DNI, 4=CE) caen a DocumentoReceptor
                if (scheme == "6") rucReceptor = id;
                else docReceptor = id;
            }
        }

        // LegalMonetaryTotal/PayableAmount + currencyID
        var amountEl = root.Element(NsCac + "LegalMonetaryTotal")?.Element(NsCbc + "PayableAmount");
        if (amountEl is null)
        {
            throw new UblMetadataException("PayableAmount",
                "cac:LegalMonetaryTotal/cbc:PayableAmount requerido");
        }
        var moneda = (string?)amountEl.Attribute("currencyID")
            ?? throw new UblMetadataException("currencyID", "currencyID requerido");
        // The empty-element case is handled by TryParse below, since the cast of an existing
        // element is never null.
        var amountStr = (string?)amountEl ?? "0";
        // Invariant culture makes "1,234.50" parse as 1234.50 regardless of server locale;
        // NumberStyles.Number accepts the thousands separator and a leading sign.
        if (!decimal.TryParse(amountStr, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto))
        {
            throw new UblMetadataException("PayableAmount", $"monto invalido: '{amountStr}'");
        }

        return new UblMetadata(
            TipoComprobante: tipo,
            Serie: serie,
            Numero: numero,
            FechaEmision: fecha,
            RucEmisor: rucEmisor,
            RazonSocialEmisor: razonEmisor,
            RucReceptor: rucReceptor,
            DocumentoReceptor: docReceptor,
            Moneda: moneda,
            MontoTotal: monto
        );
    }

    private static (string Serie, int Numero) SplitSerieNumero(string id)
    {
        // SUNAT serie = 4 chars (alfanum), guion, numero = 1-8 digits
        var dash = id.IndexOf('-');
        // Rejects both no dash and a trailing dash; a leading dash still passes and gives an empty
        // serie.
        if (dash < 0 || dash == id.Length - 1)
        {
            throw new UblMetadataException("ID", $"formato esperado SERIE-NUMERO: '{id}'");
        }
        var serie = id[..dash];
        var numStr = id[(dash + 1)..];
        // Integer style allows surrounding whitespace and a sign, so "-5" parses; more than int
        // range fails as an invalid number.
        if (!int.TryParse(numStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero))
        {
            throw new UblMetadataException("ID", $"número inválido: '{numStr}'");
        }
        return (serie, numero);
    }

    private static string DetectTipoComprobante(XElement root)
    {
        // Root local name distingue Invoice/CreditNote/DebitNote.
        // Para Invoice, el InvoiceTypeCode discrimina 01 (Factura) vs 03 (Boleta).
        var localName = root.Name.LocalName;
        // Unknown root names and unknown InvoiceTypeCode values both default to "01" rather than
        // failing.
        return localName switch
        {
            "CreditNote" => "07",
            "DebitNote" => "08",
            "Invoice" => root.Element(NsCbc + "InvoiceTypeCode")?.Value switch
            {
                "01" => "01",
                "03" => "03",
                _ => "01",
            },
            _ => "01",
        };
    }

    private static string? ExtractPartyId(XElement party)
    {
        var pid = party.Element(NsCac + "Party")?.Element(NsCac + "PartyIdentification");
        if (pid is null) return null;
        var idEl = pid.Element(NsCbc + "ID");
        return idEl?.Value;
    }

    private static (string? id, string? schemeId) ExtractPartyIdWithScheme(XElement party)
    {
        var pid = party.Element(NsCac + "Party")?.Element(NsCac + "PartyIdentification");
        if (pid is null) return (null, null);
        var idEl = pid.Element(NsCbc + "ID");
        if (idEl is null) return (null, null);
        return (idEl.Value, (string?)idEl.Attribute("schemeID"));
    }

    private static string? ExtractPartyName(XElement party)
    {
        // SUNAT convention:
        //   cac:PartyLegalEntity/cbc:RegistrationName → nombre persona jurídica
        //   cac:Party/cac:PartyName/cbc:Name → nombre comercial alternativo
        var legal = party.Element(NsCac + "Party")?.Element(NsCac + "PartyLegalEntity");
        if (legal is not null)
        {
            var reg = ChildVal(legal, NsCbc + "RegistrationName");
            if (!string.IsNullOrEmpty(reg)) return reg;
        }
        var pname = party.Element(NsCac + "Party")?.Element(NsCac + "PartyName");
        if (pname is not null)
        {
            return ChildVal(pname, NsCbc + "Name");
        }
        return null;
    }

    private static string? ChildVal(XElement parent, XName name)
    {
        var el = parent.Element(name);
        return el?.Value;
    }
}
