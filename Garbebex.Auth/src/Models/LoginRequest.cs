namespace Garbebex.Auth.Models;

/// <summary>Request body for <c>POST /api/v1/auth/login</c>.</summary>
public sealed record LoginRequest(string Email, string Password, string? DeviceKind = null);
