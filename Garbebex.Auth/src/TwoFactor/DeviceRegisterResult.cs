namespace Garbebex.Auth.TwoFactor;

using Garbebex.Domain.Entities;

/// <summary>
/// Outcome of <see cref="IMobileAuthService.RegisterDeviceAsync"/>.
/// </summary>
public abstract record DeviceRegisterResult
{
    /// <summary>
    /// The private protected constructor means only the nested records here can derive from this
    /// type, so a switch over these cases covers every outcome a caller can receive.
    /// </summary>
    private protected DeviceRegisterResult() {} // sealed hierarchy

    /// <summary>Device persisted; returned row has its id populated.</summary>
    public sealed record Success(MobileDevice Device) : DeviceRegisterResult;

    /// <summary>User already at the device limit.</summary>
    public sealed record MaxDevicesReached(int Limit) : DeviceRegisterResult;

    /// <summary>Same Ed25519 public key already enrolled.</summary>
    public sealed record DuplicatePublicKey() : DeviceRegisterResult;

    /// <summary>A request field failed validation.</summary>
    public sealed record ValidationFailure(string Field, string Reason) : DeviceRegisterResult;
}
