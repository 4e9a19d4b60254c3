/*
 * Data for registering a device for a user; only the push token is nullable.
 */
namespace Garbebex.Auth.Models;

public sealed record DeviceRegisterRequest(
    Guid UserId,
    string DeviceName,
    string Platform,
    string PublicKey,
    string? PushToken);
