/*
 * Tests UblMetadataParser and XmlSignatureVerifier on UBL documents built from the Ubl template.
 * Parameters swap in one fragment at a time to produce the valid and the failing cases. Sign adds
 * an enveloped XMLDSig signature made with a self-signed certificate. Truststore hands the
 * verifier a fixed set of certificates, so one signed document can be checked as trusted,
 * untrusted, tampered or unsigned. The helpers are internal so other tests can reuse them.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Garbebex.Infrastructure.ArchivoDigital;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garbebex.Infrastructure.Tests.Infrastructure;

public class UblAndSignatureTests
{
    private const string Boleta = """<cbc:InvoiceTypeCode>03</cbc:InvoiceTypeCode>""";
    private const string ClienteRuc = """<cbc:ID schemeID="6">20600000001</cbc:ID>""";
    /// <summary>
    /// The default amount uses a comma as the thousands separator, and the parser must read
    /// "1,180.00" as 1180.00.
    /// </summary>
    private const string Monto = """<cbc:PayableAmount currencyID="PEN">1,180.00</cbc:PayableAmount>""";

    /// <summary>
    /// Builds a UBL document whose root element, ID, type code, customer identification and total
    /// can each be replaced. An empty fragment removes that element.
    /// </summary>
    internal static string Ubl(string root = "Invoice", string id = "B001-123", string tipo = Boleta, string cliente = ClienteRuc, string monto = Monto) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <{root} xmlns="urn:oasis:names:specification:ubl:schema:xsd:{root}-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2">
        <cbc:ID>{id}</cbc:ID><cbc:IssueDate>2026-03-15</cbc:IssueDate>{tipo}
        <cac:AccountingSupplierParty><cac:Party><cac:PartyIdentification><cbc:ID schemeID="6">20100000001</cbc:ID></cac:PartyIdentification><cac:PartyLegalEntity><cbc:RegistrationName>Emisor SAC</cbc:RegistrationName></cac:PartyLegalEntity></cac:Party></cac:AccountingSupplierParty>
        <cac:AccountingCustomerParty><cac:Party><cac:PartyIdentification>{cliente}</cac:PartyIdentification></cac:Party></cac:AccountingCustomerParty>
        <cac:LegalMonetaryTotal>{monto}</cac:LegalMonetaryTotal>
        </{root}>
        """;

    private static UblMetadata Parse(string xml) => new UblMetadataParser(NullLogger<UblMetadataParser>.Instance).Parse(Encoding.UTF8.GetBytes(xml));

    [Fact]
    public void Parser_reads_the_common_fields_and_detects_type_and_receiver_document()
    {
        // "B001-123" splits into series B001 and number 123, and type 03 comes from
        // InvoiceTypeCode. The customer ID with schemeID 6 becomes the receiver RUC, so the other
        // receiver document is null.
        Assert.Equal(new UblMetadata("03", "B001", 123, new DateOnly(2026, 3, 15), "20100000001", "Emisor SAC", "20600000001", null, "PEN", 1180.00m), Parse(Ubl()));

        // A CreditNote root with no InvoiceTypeCode parses as type 07. A customer ID with schemeID
        // 1 goes to the receiver document, and the receiver RUC stays null.
        var nota = Parse(Ubl(root: "CreditNote", tipo: "", cliente: """<cbc:ID schemeID="1">12345678</cbc:ID>"""));
        Assert.Equal(("07", null, "12345678"), (nota.TipoComprobante, nota.RucReceptor, nota.DocumentoReceptor));
    }

    [Fact]
    public void Parser_names_the_failing_field()
    {
        // Returns the Field of the UblMetadataException that parsing throws, and fails if no such
        // exception is thrown.
        string Field(string xml) => Assert.Throws<UblMetadataException>(() => Parse(xml)).Field;
        Assert.Equal("xml_parse", Field("<Invoice>"));
        // An ID with no hyphen and an ID with a non-numeric number are both blamed on ID.
        Assert.Equal("ID", Field(Ubl(id: "B001")));
        Assert.Equal("ID", Field(Ubl(id: "B001-X")));
        Assert.Equal("PayableAmount", Field(Ubl(monto: "")));
        // A missing currency attribute, a missing amount element and a non-numeric amount are each
        // reported under their own field name.
        Assert.Equal("currencyID", Field(Ubl(monto: "<cbc:PayableAmount>1.00</cbc:PayableAmount>")));
        Assert.Equal("PayableAmount", Field(Ubl(monto: """<cbc:PayableAmount currencyID="PEN">mil</cbc:PayableAmount>""")));
    }

    internal sealed class Truststore(params X509Certificate2[] certs) : ITruststoreLoader
    {
        /// <summary>
        /// Each Load returns a new collection of the given certificates. With no arguments, the
        /// collection is empty.
        /// </summary>
        public X509Certificate2Collection Load() => [.. certs];
        public string BundlePath => "";
    }

    /// <summary>
    /// The validity runs from one day ago to 30 days ahead, so the certificate is already valid
    /// when the test verifies with it.
    /// </summary>
    internal static X509Certificate2 SelfSigned(string cn, RSA key) =>
        new CertificateRequest($"CN={cn}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

    /// <summary>Enveloped XMLDSig over the whole document, the certificate in KeyInfo.</summary>
    internal static string Sign(string xml, RSA key, X509Certificate2 cert)
    {
        // Whitespace is kept, so OuterXml reproduces the exact content that was digested and the
        // later text Replace changes only the amount.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var signer = new SignedXml(doc) { SigningKey = key, KeyInfo = new KeyInfo() };
        // The empty URI references the whole document, and the enveloped transform leaves the
        // Signature element out of the digest, so appending it afterwards keeps the signature
        // valid.
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signer.AddReference(reference);
        // The certificate goes into KeyInfo, so the verifier can take the public key and serial
        // number from the document itself.
        signer.KeyInfo.AddClause(new KeyInfoX509Data(cert));
        signer.ComputeSignature();
        // The Signature element belongs to the signer's own document, so it must be imported
        // before it can be appended to the root.
        doc.DocumentElement!.AppendChild(doc.ImportNode(signer.GetXml(), true));
        return doc.OuterXml;
    }

    [Fact]
    public void Signature_status_is_valid_untrusted_invalid_when_tampered_and_malformed_when_unsigned()
    {
        using var key = RSA.Create(2048);
        using var cert = SelfSigned("Emisor Prueba", key);
        var signedXml = Sign(Ubl(), key, cert);

        // Builds a verifier whose truststore holds only the given certificates, then verifies the
        // XML as UTF-8 bytes.
        SignatureVerification Verify(string xml, params X509Certificate2[] trusted) =>
            new XmlSignatureVerifier(new Truststore(trusted), NullLogger<XmlSignatureVerifier>.Instance).Verify(Encoding.UTF8.GetBytes(xml));

        // With an empty truststore the signature still checks as Valid and reports the
        // certificate's serial. Trusting the certificate itself also gives Valid.
        var ok = Verify(signedXml);
        Assert.Equal((SignatureStatus.Valid, cert.SerialNumber), (ok.Status, ok.CertSerial));
        Assert.Equal(SignatureStatus.Valid, Verify(signedXml, cert).Status);
        using var otherKey = RSA.Create(2048);
        using var otherRoot = SelfSigned("Otra CA", otherKey);
        // Trusting only an unrelated self-signed root turns the same signature into CertUntrusted.
        Assert.Equal(SignatureStatus.CertUntrusted, Verify(signedXml, otherRoot).Status);

        // Changing the amount after signing breaks the digest, so the result is Invalid with the
        // signature_check_failed reason.
        var tampered = Verify(signedXml.Replace("1,180.00", "9,180.00"));
        Assert.Equal((SignatureStatus.Invalid, "signature_check_failed"), (tampered.Status, tampered.RejectReason));
        // A document with no Signature element is Malformed with the no_signature reason, not
        // Invalid.
        var unsigned = Verify(Ubl());
        Assert.Equal((SignatureStatus.Malformed, "no_signature"), (unsigned.Status, unsigned.RejectReason));
    }
}
