/*
 * Immutable result of a signature check: a status, the signing certificate's serial, issuer and
 * expiry when a certificate was found, and a reason code when the check did not pass. The explicit
 * constructor and Deconstruct allow positional creation and positional patterns. The init-only
 * properties allow copies made with "with".
 */
using System;

namespace Garbebex.Infrastructure.ArchivoDigital;

/// <summary>
/// Resultado de la verificación de firma XMLDSig contra el truststore de Garbebex.
/// </summary>
public sealed record SignatureVerification
{
    public SignatureVerification(
        SignatureStatus Status,
        string? CertSerial,
        string? CertIssuer,
        DateTimeOffset? CertNotAfter,
        string? RejectReason)
    {
        this.Status = Status;
        this.CertSerial = CertSerial;
        this.CertIssuer = CertIssuer;
        this.CertNotAfter = CertNotAfter;
        this.RejectReason = RejectReason;
    }

    public SignatureStatus Status { get; init; }
    public string? CertSerial { get; init; }
    public string? CertIssuer { get; init; }
    public DateTimeOffset? CertNotAfter { get; init; }
    /// <summary>
    /// XmlSignatureVerifier leaves this null only for Valid results.
    /// </summary>
    public string? RejectReason { get; init; }

    public void Deconstruct(
        out SignatureStatus Status,
        out string? CertSerial,
        out string? CertIssuer,
        out DateTimeOffset? CertNotAfter,
        out string? RejectReason)
    {
        Status = this.Status;
        CertSerial = this.CertSerial;
        CertIssuer = this.CertIssuer;
        CertNotAfter = this.CertNotAfter;
        RejectReason = this.RejectReason;
    }
}
