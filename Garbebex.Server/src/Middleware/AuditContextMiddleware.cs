/*
 * Audit details are stored before the rest of the pipeline runs, so handlers further down see the
 * captured values.
 */
using Garbebex.Auth.Audit;
using Microsoft.AspNetCore.Http;

namespace Garbebex.Server.Middleware;
/// <summary>
/// Fills the request-scoped <see cref="IAuditContext"/> with the caller's remote IP and User-Agent.
/// </summary>
public sealed class AuditContextMiddleware
{
    private readonly RequestDelegate _next;

    public AuditContextMiddleware(RequestDelegate next) =>
        _next = next ?? throw new ArgumentNullException(nameof(next));

    /// <summary>
    /// The audit context is an InvokeAsync parameter, so it is resolved from each request's
    /// services.
    /// </summary>
    public Task InvokeAsync(HttpContext context, IAuditContext auditContext)
    {
        var userAgent = context.Request.Headers.UserAgent.ToString();
        // A missing remote address or an empty User-Agent header is stored as null, not as an
        // empty string.
        auditContext.Capture(
            context.Connection.RemoteIpAddress?.ToString(),
            string.IsNullOrEmpty(userAgent) ? null : userAgent);
        return _next(context);
    }
}
