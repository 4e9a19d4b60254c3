/*
 * Checks an XML document's XMLDSig signature and returns a SignatureVerification rather than
 * throwing. The steps run in order: parse, find the first ds:Signature, load it, take the first
 * X509 certificate from its KeyInfo, check the signature with that certificate's RSA public key,
 * check the validity dates, then build a chain against the truststore. The first step that fails
 * decides the status and reason. Failures before a certificate is found are Malformed and carry no
 * certificate fields. An empty truststore skips the chain step with a warning.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Microsoft.Extensions.Logging;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Verifica la firma XMLDSig (SHA-256 + RSA) de un XML del SRI.
/// </summary>
/// <remarks>
/// Truststore vacío ⇒ se acepta la firma (puente de desarrollo).
/// </remarks>
public sealed class XmlSignatureVerifier : IXmlSignatureVerifier
{
    private readonly ITruststoreLoader _truststore;
    private readonly ILogger<XmlSignatureVerifier> _logger;

    public XmlSignatureVerifier(ITruststoreLoader truststore, ILogger<XmlSignatureVerifier> logger)
    {
        _truststore = truststore;
        _logger = logger;
    }

    public SignatureVerification Verify(byte[] xmlBytes)
    {
        if (xmlBytes is null || xmlBytes.Length == 0)
        {
            return new SignatureVerification(SignatureStatus.Malformed,
                CertSerial: null, CertIssuer: null, CertNotAfter: null, RejectReason: "empty_payload");
        }

        XmlDocument doc;
        XmlNamespaceManager ns;
        XmlElement? sigElement;
        SignedXml signedXml;
        X509Certificate2? cert;

        try
        {
            // PreserveWhitespace keeps whitespace exactly as it was signed, because digests cover
            // it. A null XmlResolver stops external entities and DTDs from being fetched.
            doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var stream = new System.IO.MemoryStream(xmlBytes))
                doc.Load(stream);
        }
        catch (Exception ex)
        {
            return new SignatureVerification(SignatureStatus.Malformed,
                CertSerial: null, CertIssuer: null, CertNotAfter: null, RejectReason: $"parse_error: {ex.Message}");
        }

        ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

        // The XPath searches the whole document and takes the first match in document order; any
        // later signatures are not checked.
        sigElement = doc.SelectSingleNode("//ds:Signature", ns) as XmlElement;
        if (sigElement is null)
        {
            return new SignatureVerification(SignatureStatus.Malformed,
                CertSerial: null, CertIssuer: null, CertNotAfter: null, RejectReason: "no_signature");
        }

        // Built over the whole document so that signature references resolve against it.
        signedXml = new SignedXml(doc);
        try
        {
            signedXml.LoadXml(sigElement);
        }
        catch (Exception ex)
        {
            return new SignatureVerification(SignatureStatus.Malformed,
                CertSerial: null, CertIssuer: null, CertNotAfter: null, RejectReason: $"load_signature_failed: {ex.Message}");
        }

        // The certificate comes from the document itself. Only the truststore chain check below
        // ties it to a known root.
        cert = ExtractCertFromKeyInfo(signedXml);
        if (cert is null)
        {
            return new SignatureVerification(SignatureStatus.Malformed,
                CertSerial: null, CertIssuer: null, CertNotAfter: null, RejectReason: "no_cert_in_keyinfo");
        }

        try
        {
            // Returns null for keys that are not RSA, for example ECDSA.
            using var rsa = cert.GetRSAPublicKey();
            if (rsa is null)
            {
                return new SignatureVerification(SignatureStatus.Invalid,
                    CertSerial: cert.SerialNumber, CertIssuer: cert.Issuer,
                    CertNotAfter: new DateTimeOffset(cert.NotAfter.ToUniversalTime()), RejectReason: "no_rsa_public_key");
            }

            // Verificar firma con la clave pública del cert del signature.
            bool sigOk;
            try
            {
                // Checks both the SignedInfo signature and each reference digest against the given
                // key.
                sigOk = signedXml.CheckSignature(rsa);
            }
            catch (Exception ex)
            {
                return new SignatureVerification(SignatureStatus.Invalid,
                    cert.SerialNumber, cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                    RejectReason: $"check_signature_threw: {ex.Message}");
            }

            if (!sigOk)
            {
                return new SignatureVerification(SignatureStatus.Invalid,
                    cert.SerialNumber, cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                    RejectReason: "signature_check_failed");
            }

            // Cert vigente?
            var now = DateTime.UtcNow;
            // Validity is judged against the current time, not the signing time. A document signed
            // with a certificate that has since expired is therefore reported as cert_expired.
            if (cert.NotBefore > now)
            {
                return new SignatureVerification(SignatureStatus.Invalid,
                    cert.SerialNumber, cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                    RejectReason: "cert_not_yet_valid");
            }

            if (cert.NotAfter < now)
            {
                return new SignatureVerification(SignatureStatus.Invalid,
                    cert.SerialNumber, cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                    RejectReason: "cert_expired");
            }

            // Check cert chain contra el truststore.
            var truststore = _truststore.Load();

            // With an empty truststore the chain is not built, so any self-contained valid
            // signature is returned as Valid.
            if (truststore.Count > 0)
            {
                if (!IsCertChainTrusted(cert, truststore))
                {
                    return new SignatureVerification(SignatureStatus.CertUntrusted,
                        cert.SerialNumber, cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                        RejectReason: "cert_untrusted");
                }
            }
            else
            {
                // Truststore vacío (puente dev): aceptar y auditar.
                _logger.LogWarning(
                    "Truststore vacío — firma aceptada en modo degradado. cert_serial={Serial} cert_issuer={Issuer}",
                    cert.SerialNumber, cert.Issuer);
            }

            return new SignatureVerification(SignatureStatus.Valid,
                cert.SerialNumber, cert.Issuer, new DateTimeOffset(cert.NotAfter.ToUniversalTime()),
                RejectReason: null);
        }
        finally
        {
            // Runs on every path after a certificate was found, including early returns. The
            // string and date fields are already copied into the result by then.
            cert.Dispose();
        }
    }

    /// <summary>
    /// Returns the first X509Certificate2 across the X509Data clauses in order. Returns null if
    /// there is no KeyInfo or no certificate in it.
    /// </summary>
    private static X509Certificate2? ExtractCertFromKeyInfo(SignedXml signedXml)
    {
        if (signedXml.KeyInfo is null) return null;

        foreach (System.Security.Cryptography.Xml.KeyInfoClause clause in signedXml.KeyInfo)
        {
            if (clause is KeyInfoX509Data x509 && x509.Certificates is not null)
            {
                foreach (var c in x509.Certificates)
                {
                    if (c is X509Certificate2 cert2) return cert2;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// CustomRootTrust makes only the truststore certificates act as roots, not the machine store.
    /// Revocation is not checked. NoFlag means any other chain error, such as an expired
    /// intermediate, makes Build return false.
    /// </summary>
    private static bool IsCertChainTrusted(X509Certificate2 cert, X509Certificate2Collection truststore)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(truststore);
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

        return chain.Build(cert);
    }
}
