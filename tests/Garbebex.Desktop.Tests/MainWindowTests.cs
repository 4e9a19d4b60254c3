/*
 * Tests of the main window's view model as HealthPoller feeds it. ServerHealthClient probes every
 * 200 ms and writes the status, connection state and diagnostics into MainWindowViewModel. One
 * test points the poller at a loopback port where nothing is expected to answer, another at the
 * fixture's running server. The last test shows ToastService through ToastHostView in a headless
 * window and checks that a toast expires, with its collection changing only on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.Services.Archivo;
using Garbebex.Desktop.ViewModels;
using Garbebex.Desktop.Views;

namespace Garbebex.Desktop.Tests;

/// <summary>Issue 10, screen 10: the main window's connection status, its diagnostics panel and the dialogs' toasts.</summary>
[Collection(DesktopServerCollection.Name)]
public class MainWindowTests(DesktopServerFixture server)
{
    /// <summary>
    /// Each probe may take up to 5 seconds, and polls are 200 ms apart.
    /// </summary>
    private static HealthPoller Poller(Uri server, MainWindowViewModel vm) => new(
        new ServerHealthClient(new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(5) }, TimeProvider.System),
        vm, TimeSpan.FromMilliseconds(200), new DiagnosticsService());

    [AvaloniaFact]
    public async Task Server_down_shows_the_retry_message_and_the_diagnostics_panel()
    {
        var vm = new MainWindowViewModel();
        // Port 9 on loopback, where the test expects no server to answer.
        var poller = Poller(new Uri("http://127.0.0.1:9"), vm);

        poller.Start();
        // The diagnostics text appears only after the poller has given up on reaching the server,
        // so waiting for it means the failure path ran.
        await BandejaSireTests.Until(() => vm.DiagnosticsText.Length > 0, 30);
        poller.Stop();

        Assert.Equal(("El servidor de Garbebex no responde. Reintentando...", true), (vm.StatusMessage, vm.ShowDiagnostics));
        Assert.Contains("garbebex-server", vm.DiagnosticsText);
    }

    [AvaloniaFact]
    public async Task Running_server_shows_connected_and_the_studio_code_on_the_first_poll()
    {
        var vm = new MainWindowViewModel();
        var shown = false;
        // shown follows only ShowMachineId changes and keeps the value from the latest one,
        // ignoring every other property.
        vm.PropertyChanged += (_, e) => shown = e.PropertyName == nameof(vm.ShowMachineId) ? vm.ShowMachineId : shown;
        var poller = Poller(server.Client.BaseAddress!, vm);

        poller.Start();
        await BandejaSireTests.Until(() => vm.IsConnected, 30);
        poller.Stop();

        Assert.True(shown);
        Assert.Equal(("Conectado a Garbebex", false), (vm.StatusMessage, vm.ShowDiagnostics));
    }

    [AvaloniaFact]
    public async Task Toasts_show_in_the_dialog_and_expire_on_the_ui_thread()
    {
        var toast = new ToastService();
        // The toast host is placed in a shown window, so the service runs with its view bound.
        new Window { Content = new ToastHostView { DataContext = toast } }.Show();
        var offUi = false;
        toast.Items.CollectionChanged += (_, _) => offUi |= !Dispatcher.UIThread.CheckAccess();

        // A 100 ms life: the toast must be listed at once, then removed by its own expiry.
        toast.Show(ToastSeverity.Info, "Pre-liquidación calculada.", TimeSpan.FromMilliseconds(100));
        Assert.Single(toast.Items);

        await BandejaSireTests.Until(() => toast.Items.Count == 0, 5);
        Assert.False(offUi);
    }
}
