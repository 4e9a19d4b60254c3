/*
 * Immutable toast record: identifier, severity, message text and creation time.
 */
namespace Garbebex.Desktop.Services.Archivo;

public sealed record Toast(Guid Id, ToastSeverity Severity, string Message, DateTimeOffset At);
