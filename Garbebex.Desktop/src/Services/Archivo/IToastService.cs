/*
 * Severity levels plus a toast contract: show a message with an optional lifetime, or dismiss one
 * by its id.
 */
using System.Collections.ObjectModel;

namespace Garbebex.Desktop.Services.Archivo;

public enum ToastSeverity
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>
/// Servicio global de toasts auto-dismissable.
/// </summary>
public interface IToastService
{
    /// <summary>
    /// Observable, so bound views see toasts as they are added or removed.
    /// </summary>
    ObservableCollection<Toast> Items { get; }
    void Show(ToastSeverity severity, string message, TimeSpan? ttl = null);
    void Dismiss(Guid id);
}
