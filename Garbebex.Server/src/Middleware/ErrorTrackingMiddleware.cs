using System.Text.Json;
using Garbebex.Infrastructure.Logging;
using Garbebex.Infrastructure.Observability;
using Garbebex.Server.Observability;
using Microsoft.AspNetCore.Http;

namespace Garbebex.Server.Middleware;
/// <summary>
/// Records every unhandled request exception in <see cref="IErrorEventStore"/>, tells the Owner
/// notifier, and answers a 500 JSON error (when the response has not started yet).
/// </summary>
public sealed class ErrorTrackingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorTrackingMiddleware> _logger;

    public ErrorTrackingMiddleware(RequestDelegate next, ILogger<ErrorTrackingMiddleware> logger)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InvokeAsync(HttpContext context, IErrorEventStore errorStore, IOwnerHealthNotifier notifier)
    {
        try
        {
            await _next(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "unhandled_request_exception {Method} {Path}", context.Request.Method, context.Request.Path);
            var input = new ErrorEventInput(
                ErrorEventLevel.Error,
                Source: $"{context.Request.Method} {context.Request.Path}",
                Message: ex.Message,
                ExceptionType: ex.GetType().FullName,
                Stack: ex.ToString(),
                CorrelationId: CorrelationContext.Current);
            try
            {
                await errorStore.RecordAsync(input, CancellationToken.None).ConfigureAwait(false);
                await notifier.NotifyErrorAsync(input, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception recordEx)
            {
                _logger.LogWarning(recordEx, "error_event_record_failed");
            }

            if (context.Response.HasStarted) throw;
            context.Response.Clear();
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(
                new { error = "internal", correlation_id = input.CorrelationId })).ConfigureAwait(false);
        }
    }
}
