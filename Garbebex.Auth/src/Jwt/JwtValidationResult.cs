using System.Security.Claims;

namespace Garbebex.Auth.Jwt;

/// <summary>
/// Resultado de <see cref="IJwtService.Validate"/>. Discriminador: <see cref="IsValid"/>.
/// En caso de éxito, contiene <see cref="Principal"/>, <see cref="SessionId"/>,
/// <see cref="UserId"/>, <see cref="Audience"/>. En caso de fallo, <see cref="FailureReason"/>
/// usa el alfabeto de <c>auth-system.md</c> §5.3.
/// </summary>
public sealed record JwtValidationResult(
    bool IsValid,
    string? FailureReason,
    ClaimsPrincipal? Principal,
    Guid? SessionId,
    Guid? UserId,
    string? Audience)
{
    /// <summary>Resultado fallido con un reason conocido (§5.3).</summary>
    public static JwtValidationResult Failure(string reason) =>
        new(false, reason, null, null, null, null);

    /// <summary>Resultado exitoso con claims extraídos del token.</summary>
    public static JwtValidationResult Success(
        ClaimsPrincipal principal,
        Guid sessionId,
        Guid userId,
        string audience) =>
        new(true, null, principal, sessionId, userId, audience);
}
