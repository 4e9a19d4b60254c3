using System.Collections.Generic;

namespace Garbebex.Auth.Models;

/// <summary>
/// Outcome of an administrative signup. Result types live in Garbebex.Auth so the
/// endpoint layer can map each case to the right HTTP status (201, 409, 422).
/// </summary>
public abstract record SignupResult
{
    public static SignupResult Success(Guid userId, string nombreEstudio)
        => new SignupSuccess(userId, nombreEstudio);

    /// <summary>
    /// Keep the reason vague, as a duplicate email must not be told apart at the API surface.
    /// </summary>
    public static SignupResult Failure(string reason)
        => new SignupFailure(reason);

    /// <summary>
    /// Keys are field names and values are their messages, so each key maps to one message and a
    /// field with several problems needs them joined into one string.
    /// </summary>
    public static SignupResult ValidationFailure(IReadOnlyDictionary<string, string> fields)
        => new SignupValidationFailure(fields);
}

/// <summary>
/// NombreEstudio is returned so the caller can confirm which firm was created without a second
/// request.
/// </summary>
public sealed record SignupSuccess(Guid UserId, string NombreEstudio) : SignupResult;

/// <summary>
/// Generic failure (e.g. an infrastructure problem assigning an invite link).
/// Email-already-in-use is intentionally not distinguished at the API surface;
/// it surfaces as a server log entry to limit account-enumeration signal.
/// </summary>
public sealed record SignupFailure(string Reason) : SignupResult;

/// <summary>Strongly-typed validation failure surfaced as HTTP 422 with field-level detail.</summary>
public sealed record SignupValidationFailure(IReadOnlyDictionary<string, string> Fields) : SignupResult;
