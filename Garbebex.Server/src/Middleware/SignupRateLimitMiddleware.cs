/*
 * Caps POSTs to the owner-signup path per client IP with a sliding log of timestamps, while every
 * other request passes straight through. InvokeAsync finds the caller's Bucket and asks it to
 * register the attempt. It then either continues the pipeline or answers 429 with a Retry-After
 * header. Buckets live in a dictionary on the middleware instance, so counts are per process.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.Middleware;
/// <summary>
/// Rate limit in-memory on signup-request submissions. The endpoint is unauthenticated, so a
/// small per-IP cap is enforced.
/// </summary>
public sealed class SignupRateLimitMiddleware
{
    private const string TargetPath = "/auth/signup-owner";

    private readonly RequestDelegate _next;
    private readonly SignupRateLimitOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<SignupRateLimitMiddleware> _logger;
    /// <summary>
    /// GetOrAdd may build a spare Bucket under a race, but only one is stored, so every request
    /// from an IP shares one queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new();

    public SignupRateLimitMiddleware(
        RequestDelegate next,
        IOptions<SignupRateLimitOptions> options,
        TimeProvider time,
        ILogger<SignupRateLimitMiddleware> logger)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!IsSignupRequest(context))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        var ip = ResolveClientIp(context);
        var now = _time.GetUtcNow();
        var bucket = _buckets.GetOrAdd(ip, _ => new Bucket());
        // Limits are read on each request; null means the attempt was recorded and may proceed.
        var retryAfter = bucket.TryRegister(now, _options.MaxAttempts, _options.Window);
        // A rejected attempt is not recorded, so retrying while limited does not extend the wait.
        if (retryAfter is { } wait)
        {
            _logger.LogWarning(
                "signup_rate_limited ip={Ip} retry_after_seconds={Seconds}",
                ip,
                (int)wait.TotalSeconds);
            await WriteTooManyRequests(context, wait).ConfigureAwait(false);
            return;
        }

        await _next(context).ConfigureAwait(false);
    }

    private static bool IsSignupRequest(HttpContext context) =>
        HttpMethods.IsPost(context.Request.Method) &&
        context.Request.Path.Equals(TargetPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requests with no remote address all share the single "unknown" bucket.
    /// </summary>
    private static string ResolveClientIp(HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    private static async Task WriteTooManyRequests(HttpContext context, TimeSpan retryAfter)
    {
        context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // Rounds up so the header never understates the wait: 2.1 s becomes 3, while the warning
        // above logs the truncated 2.
        context.Response.Headers.RetryAfter = ((int)Math.Ceiling(retryAfter.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
        context.Response.ContentType = "application/json";
        var payload = JsonSerializer.Serialize(
            new { error = "rate_limited", retry_after_seconds = (int)Math.Ceiling(retryAfter.TotalSeconds) });
        await context.Response.WriteAsync(payload).ConfigureAwait(false);
    }

    private sealed class Bucket
    {
        private readonly object _lock = new();
        private readonly Queue<DateTimeOffset> _attempts = new();

        /// <summary>
        /// With 3 attempts per 10 minutes logged at 0:00, 0:02 and 0:05, a call at 0:07 finds the
        /// queue full and returns 10 − (7 − 0) = 3 minutes. At 0:10 the first entry expires and the
        /// call is allowed.
        /// </summary>
        public TimeSpan? TryRegister(DateTimeOffset now, int maxAttempts, TimeSpan window)
        {
            lock (_lock)
            {
                // Uses >=, so an attempt exactly one window old no longer counts.
                while (_attempts.Count > 0 && now - _attempts.Peek() >= window)
                {
                    _attempts.Dequeue();
                }

                if (_attempts.Count >= maxAttempts)
                {
                    var oldest = _attempts.Peek();
                    return window - (now - oldest);
                }

                _attempts.Enqueue(now);
                return null;
            }
        }
    }
}
