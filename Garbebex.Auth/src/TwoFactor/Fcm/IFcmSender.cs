namespace Garbebex.Auth.TwoFactor.Fcm;

/// <summary>
/// Pushes a two-factor challenge to phones; an empty token list reaches no device.
/// </summary>
public interface IFcmSender
{
    /// <summary>
    /// Envía un challenge de aprobación 2FA a los celulares del user.
    /// </summary>
    Task SendChallengeAsync(IReadOnlyList<string> pushTokens, Guid challengeId, string operation, CancellationToken cancellationToken);
}
