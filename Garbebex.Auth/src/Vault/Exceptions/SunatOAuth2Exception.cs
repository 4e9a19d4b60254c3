/*
 * Exception for a rejected SUNAT OAuth2 token request, keeping the HTTP status and response body
 * both as properties and in the message.
 */
using System;

namespace Garbebex.Auth.Vault.Exceptions;

/// <summary>SUNAT OAuth2 rechazó la solicitud de token.</summary>
public sealed class SunatOAuth2Exception : Exception
{
    public int HttpStatus { get; }
    public string Body { get; }
    public SunatOAuth2Exception(int httpStatus, string body)
        : base($"SUNAT OAuth2 falló (HTTP {httpStatus}): {body}")
    {
        HttpStatus = httpStatus;
        Body = body;
    }
    /// <summary>
    /// Same message and fields as the constructor above, plus the exception that caused the
    /// failure.
    /// </summary>
    public SunatOAuth2Exception(int httpStatus, string body, Exception inner)
        : base($"SUNAT OAuth2 falló (HTTP {httpStatus}): {body}", inner)
    {
        HttpStatus = httpStatus;
        Body = body;
    }
}
