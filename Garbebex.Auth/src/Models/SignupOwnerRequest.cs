namespace Garbebex.Auth.Models;

/// <summary>Request body for <c>POST /api/v1/auth/signup/owner</c>.</summary>
public sealed record SignupOwnerRequest(
    string Email,
    string Password,
    string Nombre,
    string NombreEstudio);
