/*
 * Single-field request payload carrying an activation code string.
 */
namespace Garbebex.Desktop.Models.Api;

public sealed record LicenseIssueRequestDto(string ActivationCode);
