namespace Garbebex.Auth.TwoFactor;

/// <summary>
/// Vista lean del estado de un challenge (consumida por el frontend web al
/// hacer poll). Se mantiene liviana (no trae DetailJson ni metadatos del
/// device) para que el polling no exponga data sensible.
/// </summary>
public sealed record ChallengeStatusView(
    Guid ChallengeId,
    string Status,
    DateTimeOffset? RespondedAt);
