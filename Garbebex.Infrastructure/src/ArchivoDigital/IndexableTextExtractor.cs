using System.Text;
using System.Xml.Linq;
using Garbebex.Domain.ArchivoDigital;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Extrae el subset de campos textuales "humanos" del XML UBL 2.1 / CDR CPE A.K.A.
/// para indexar en FTS y comparar contra queries del agente.
/// </summary>
public sealed class IndexableTextExtractor : IIndexableTextExtractor
{
    // Campos UBL 2.1 cbc:* / cac:PartyName que aportan texto indexable humano:
    //   - cbc:Description       (items, descripciones libres)
    //   - cbc:RegistrationName  (razón social emisor / cliente)
    //   - cbc:ID                (folio + identificadores genéricos)
    //   - cbc:Note              (notas adicionales)
    // Cualquier elemento ignorado se considera ruido (binarios, firmas,
    // certificados y rangos de numeraciones internas).
    private static readonly XNamespace NsCbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Order matters: all values of one field come out together before the next field, so the text
    /// is grouped by field, not by document position.
    /// </summary>
    private static readonly XName[] CamposIndexables = new[]
    {
        NsCbc + "Description",
        NsCbc + "RegistrationName",
        NsCbc + "ID",
        NsCbc + "Note",
    };

    public string Extract(byte[] xmlBytes)
    {
        if (xmlBytes is null || xmlBytes.Length == 0)
        {
            return string.Empty;
        }

        XDocument doc;
        try
        {
            using (var ms = new MemoryStream(xmlBytes))
            {
                doc = XDocument.Load(ms);
            }
        }
        catch
        {
            // XML inválido → degradación suave: string vacío. El parser aguas
            // arriba ya tiene la responsabilidad de rechazar XMLs malformados;
            // nosotros solo no se lo agregamos a la cola FTS.
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var name in CamposIndexables)
        {
            // Descendants finds the field at any depth, so line items and nested parties
            // contribute too; an ID repeated in several places is appended once per occurrence.
            foreach (var el in doc.Descendants(name))
            {
                var v = el.Value;
                if (string.IsNullOrWhiteSpace(v)) continue;
                sb.Append(v.Trim()).Append('\n');
            }
        }

        // Every value is followed by a newline, so only the final one is trimmed; an input with no
        // indexable text yields an empty string.
        return sb.ToString().TrimEnd('\n');
    }
}
