using Garbebex.Infrastructure.Logging;
using Microsoft.AspNetCore.Http;

namespace Garbebex.Server.Middleware;
/// <summary>
/// Reads the request's correlation id (or creates one), makes it the ambient
/// <see cref="CorrelationContext"/> for the rest of the pipeline and echoes it on the response.
/// </summary>
public sealed class CorrelationIdMiddleware
{
    public const string HeaderName = "X-Correlation-ID";

    private readonly RequestDelegate _next;

    public CorrelationIdMiddleware(RequestDelegate next) =>
        _next = next ?? throw new ArgumentNullException(nameof(next));

    public async Task InvokeAsync(HttpContext context)
    {
        var incoming = context.Request.Headers[HeaderName].FirstOrDefault();
        var correlationId = string.IsNullOrWhiteSpace(incoming) ? CorrelationContext.NewId() : incoming;
        context.Response.Headers[HeaderName] = correlationId;
        using (CorrelationContext.BeginScope(correlationId))
        {
            await _next(context).ConfigureAwait(false);
        }
    }
}
