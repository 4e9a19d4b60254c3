/*
 * Issues a token string from a session and its user, and validates tokens.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Auth.Jwt;

public interface IJwtService
{
    string Issue(Session session, User user);

    JwtValidationResult Validate(string token);
}
