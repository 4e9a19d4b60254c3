using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace Garbebex.Auth.TwoFactor.Fcm;

/// <summary>
/// Envía el challenge 2FA (<c>challengeId</c>, <c>operation</c>) como mensaje de datos a cada push
/// token por la API HTTP v1 de FCM. Un token que falla se loguea y no corta el resto: el push es
/// un aviso, el challenge ya está persistido y publicado por WebSocket.
/// </summary>
public sealed class FcmHttpV1Sender : IFcmSender
{
    private readonly IOptionsMonitor<FcmOptions> _options;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly ILogger<FcmHttpV1Sender> _logger;

    public FcmHttpV1Sender(IOptionsMonitor<FcmOptions> options, HttpClient http, TimeProvider time, ILogger<FcmHttpV1Sender> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task SendChallengeAsync(IReadOnlyList<string> pushTokens, Guid challengeId, string operation, CancellationToken cancellationToken)
    {
        if (pushTokens.Count == 0) return;
        var opts = _options.CurrentValue;
        if (string.IsNullOrWhiteSpace(opts.ProjectId))
        {
            _logger.LogWarning("fcm_not_configured challenge_id={ChallengeId} tokens={Count}", challengeId, pushTokens.Count);
            return;
        }

        var url = $"{opts.BaseUrl.TrimEnd('/')}/v1/projects/{Uri.EscapeDataString(opts.ProjectId)}/messages:send";
        var sentAt = _time.GetUtcNow().ToString("O");
        foreach (var token in pushTokens)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new
                {
                    message = new
                    {
                        token,
                        data = new Dictionary<string, string>
                        {
                            ["challengeId"] = challengeId.ToString(),
                            ["operation"] = operation,
                            ["sentAt"] = sentAt,
                        },
                    },
                }),
            };
            if (!string.IsNullOrWhiteSpace(opts.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.AccessToken);
            try
            {
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    _logger.LogWarning("fcm_send_failed challenge_id={ChallengeId} status={Status}", challengeId, (int)response.StatusCode);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "fcm_send_failed challenge_id={ChallengeId}", challengeId);
            }
        }
    }
}
