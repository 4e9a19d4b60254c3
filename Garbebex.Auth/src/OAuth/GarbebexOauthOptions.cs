namespace Garbebex.Auth.OAuth;

/// <summary>
/// Settings of the sign-in broker flow (config section <c>OAuth</c>, overridden by the
/// <c>GARBEBEX_OAUTH_*</c> environment variables in Program).
/// </summary>
public sealed class GarbebexOauthOptions
{
    /// <summary>Base URL of the broker; empty means not configured.</summary>
    public string BrokerUrl { get; set; } = "";

    /// <summary>Return URL used instead of the machine's public subdomain (local setups).</summary>
    public string? LocalReturnUrlOverride { get; set; }

    /// <summary>Finalize answers JSON instead of redirecting to the desktop.</summary>
    public bool ReturnJsonInsteadOfRedirect { get; set; }

    public bool BrokerDisabled { get; set; }

    /// <summary>Issuer of the broker's sign-in token (the licensing worker signs it).</summary>
    public string ExpectedIssuer { get; set; } = "worker.licensing-service.example";

    public int ClockSkewSeconds { get; set; } = 60;

    /// <summary>How long a minted state waits for its finalize call.</summary>
    public TimeSpan StateTtl { get; set; } = TimeSpan.FromMinutes(10);

    public bool IsConfigured => !BrokerDisabled && !string.IsNullOrWhiteSpace(BrokerUrl);
}
