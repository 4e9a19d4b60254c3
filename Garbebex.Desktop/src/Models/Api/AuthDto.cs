/*
 * Records for the sign-up, login and company-creation bodies sent to and returned from the backend
 * API as JSON. Snake_case field names are mapped explicitly with JsonPropertyName, and the
 * remaining properties follow the serializer's naming policy.
 */
using System;
using System.Text.Json.Serialization;

namespace Garbebex.Desktop.Models.Api;

public sealed record SignupOwnerRequestDto(
    string Email,
    string Password,
    string Nombre,
    string NombreEstudio
);

public sealed record SignupOwnerResponseDto
{
    [JsonPropertyName("user_id")] public string? UserId { get; init; }
    public string? Role { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// DeviceKind defaults to "desktop", so callers may pass only the email and password.
/// </summary>
public sealed record LoginRequestDto(
    string Email,
    string Password,
    string DeviceKind = "desktop"
);

public sealed record LoginResponseDto
{
    public string? Jwt { get; init; }
    [JsonPropertyName("session_id")] public string? SessionId { get; init; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("requires_2fa")] public bool Requires2Fa { get; init; }
}

public sealed record EmpresaCreateRequestDto(
    string Ruc,
    string RazonSocial,
    string? RegimenTributario = null
);
