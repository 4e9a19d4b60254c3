using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input.Platform;
using Garbebex.Desktop.ViewModels.Wizard;

namespace Garbebex.Desktop.Views.Wizard;

public partial class Step4RegistroHostView : UserControl
{
    public Step4RegistroHostView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Polling starts on Loaded, not in the constructor, because DataContext is only assigned after
    /// construction.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is Step4RegistroHostViewModel vm)
        {
            vm.StartPolling();
        }
    }

    /// <summary>
    /// async void because it is an event handler; the catch keeps clipboard or toast failures from
    /// escaping, since an exception thrown here cannot be awaited by any caller.
    /// </summary>
    private async void OnCopyMachineIdClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not Step4RegistroHostViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        // No TopLevel, or a host without a clipboard, leaves the copy as a no-op.
        if (clipboard is null) return;

        try
        {
            await clipboard.SetTextAsync(vm.MachineId);
            await vm.ShowCopiedToastCommand.ExecuteAsync(null);
        }
        catch
        {
            // Best-effort — si el clipboard falla (perm, headless), el botón queda enabled y el
            // usuario lo puede reintentar; no rompemos el flow del wizard.
        }
    }
}
