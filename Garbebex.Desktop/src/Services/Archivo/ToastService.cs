using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garbebex.Desktop.Services.Archivo;

/// <summary>
/// Servicio de toasts basado en ObservableCollection.
/// Los toasts se auto-descartan tras el TTL configurable (default 8s).
/// </summary>
public sealed partial class ToastService : ObservableObject, IToastService
{
    [ObservableProperty]
    private ObservableCollection<Toast> _items = new();

    public void Show(ToastSeverity severity, string message, TimeSpan? ttl = null)
    {
        var toast = new Toast(Guid.NewGuid(), severity, message, DateTimeOffset.UtcNow);
        // The toast is shown immediately. Its removal is scheduled independently and is not
        // awaited.
        Items.Add(toast);

        var timeout = ttl ?? TimeSpan.FromSeconds(8);
        // Fire-and-forget: the caller never waits for the TTL.
        _ = ScheduleRemovalAsync(toast, timeout);
    }

    public void Dismiss(Guid id)
    {
        var found = Items.FirstOrDefault(t => t.Id == id);
        if (found is not null)
        {
            Items.Remove(found);
        }
    }

    private async Task ScheduleRemovalAsync(Toast toast, TimeSpan ttl)
    {
        // Back on the caller's context (the UI thread), since the view binds Items.
        await Task.Delay(ttl).ConfigureAwait(true);
        // The toast is removed by reference. If it was already dismissed, Remove finds nothing and
        // returns false.
        Items.Remove(toast);
    }
}
