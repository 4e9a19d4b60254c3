/*
 * Caps POSTs to the passphrase and challenge unlock paths per client IP with a sliding timestamp
 * log, letting every other request through. Each allowed attempt is recorded before the rest of
 * the pipeline runs, so a successful unlock uses up quota too. Over the limit, the request is
 * answered with 429, a Retry-After header and a small JSON body, and is never passed on. State
 * lives in memory on this middleware instance, so limits apply per process.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Garbebex.Server.Middleware;
/// <summary>
/// In-memory per-IP rate limit on the two vault unlock endpoints. Unlock requests are expensive,
/// so an unthrottled caller could starve the server of CPU without ever needing a valid token.
/// </summary>
public sealed class VaultUnlockRateLimitMiddleware
{
    /// <summary>
    /// Matched case-insensitively against the whole request path; both paths share one bucket per
    /// IP, so the cap covers their combined attempts.
    /// </summary>
    private static readonly string[] TargetPaths =
    {
        "/vault/unlock/passphrase",
        "/vault/unlock/challenge",
    };

    private readonly RequestDelegate _next;
    private readonly VaultUnlockRateLimitOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<VaultUnlockRateLimitMiddleware> _logger;
    /// <summary>
    /// Per-IP queues; requests from one IP serialize on their bucket's lock, while different IPs do
    /// not contend.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new();

    public VaultUnlockRateLimitMiddleware(
        RequestDelegate next,
        IOptions<VaultUnlockRateLimitOptions> options,
        TimeProvider time,
        ILogger<VaultUnlockRateLimitMiddleware> logger)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!IsUnlockRequest(context))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        var ip = ResolveClientIp(context);
        var now = _time.GetUtcNow();
        var bucket = _buckets.GetOrAdd(ip, _ => new Bucket());
        // With the default 5 per minute, a sixth call within 60 s of the first is refused.
        var retryAfter = bucket.TryRegister(now, _options.MaxAttempts, _options.Window);
        if (retryAfter is { } wait)
        {
            _logger.LogWarning(
                "vault_unlock_rate_limited ip={Ip} retry_after_seconds={Seconds}",
                ip,
                (int)wait.TotalSeconds);
            await WriteTooManyRequests(context, wait).ConfigureAwait(false);
            return;
        }

        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// The method is checked first, so GETs or other verbs to these paths are never counted.
    /// </summary>
    private static bool IsUnlockRequest(HttpContext context)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            return false;
        }

        foreach (var path in TargetPaths)
        {
            if (context.Request.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With no remote address, all such callers fall into one "unknown" bucket and limit one
    /// another.
    /// </summary>
    private static string ResolveClientIp(HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    private static async Task WriteTooManyRequests(HttpContext context, TimeSpan retryAfter)
    {
        context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // Rounded up, e.g. 0.4 s becomes 1, so a client that waits the stated time finds a slot
        // free.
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
        /// Runs under the lock: it drops expired entries, then refuses or records the attempt.
        /// Refused calls leave the queue as it was.
        /// </summary>
        public TimeSpan? TryRegister(DateTimeOffset now, int maxAttempts, TimeSpan window)
        {
            lock (_lock)
            {
                // Entries are in arrival order, so expiring from the front stops at the first
                // entry still inside the window.
                while (_attempts.Count > 0 && now - _attempts.Peek() >= window)
                {
                    _attempts.Dequeue();
                }

                if (_attempts.Count >= maxAttempts)
                {
                    var oldest = _attempts.Peek();
                    // The time until the oldest entry expires, e.g. a window of 60 s with an entry
                    // 45 s old gives 15 s.
                    return window - (now - oldest);
                }

                _attempts.Enqueue(now);
                return null;
            }
        }
    }
}
