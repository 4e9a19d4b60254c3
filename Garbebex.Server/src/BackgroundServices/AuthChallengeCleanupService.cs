using Garbebex.Auth.TwoFactor;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.BackgroundServices;

/// <summary>
/// Housekeeping 2FA: cada <see cref="TwoFactorOptions.CleanupInterval"/> borra los challenges
/// expirados hace más de <see cref="TwoFactorOptions.CleanupOlderThan"/>.
/// </summary>
public sealed class AuthChallengeCleanupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<TwoFactorOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<AuthChallengeCleanupService> _logger;

    public AuthChallengeCleanupService(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitor<TwoFactorOptions> options,
        TimeProvider time,
        ILogger<AuthChallengeCleanupService> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "auth_challenge_cleanup_failed");
            }

            try { await Task.Delay(_options.CurrentValue.CleanupInterval, _time, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    internal async Task<int> RunOnceAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAuthChallengeRepository>();
        var deleted = await repo.DeleteExpiredOlderThanAsync(
            _time.GetUtcNow() - _options.CurrentValue.CleanupOlderThan, ct).ConfigureAwait(false);
        if (deleted > 0)
            _logger.LogInformation("auth_challenge_cleanup deleted={Deleted}", deleted);
        return deleted;
    }
}
