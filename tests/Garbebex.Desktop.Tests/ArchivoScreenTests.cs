using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garbebex.Desktop.Services.Archivo;
using Garbebex.Desktop.ViewModels.Archivo;

namespace Garbebex.Desktop.Tests;

/// <summary>
/// Issue 10, screen 9: Archivo digital of the sample company ANDES. Each test syncs its own range of
/// the CCE stand-in's November documents (123 on 11-05; 10 and 131 after 11-10).
/// </summary>
[Collection(DesktopServerCollection.Name)]
public class ArchivoScreenTests(DesktopServerFixture server)
{
    /// <summary>
    /// Becomes true on the first PropertyChanged raised away from the Dispatcher's UI thread and
    /// stays true. It is shared by every screen a test builds.
    /// </summary>
    private bool _offUi;

    /// <summary>
    /// desde and hasta are November 2026 days. pageSize 1 lets the paging test see one document per
    /// page.
    /// </summary>
    private async Task<(ArchivoDigitalViewModel Vm, ArchivoApiClient Client)> ScreenAsync(int desde, int hasta, int pageSize = 200)
    {
        var s = await BandejaSireTests.AndesScreenAsync(server);
        var client = new ArchivoApiClient(new HttpClient { BaseAddress = server.Client.BaseAddress }, s.Session);
        // The infinite timeout matters because HttpClient's timeout covers a whole request, and
        // the event stream stays open for as long as the screen lives.
        var sse = new ArchivoSseClient(new HttpClient { BaseAddress = server.Client.BaseAddress, Timeout = Timeout.InfiniteTimeSpan }, s.Session);
        var vm = new ArchivoDigitalViewModel(client, s.Api, null, sse)
        {
            FechaDesde = new DateOnly(2026, 11, desde), FechaHasta = new DateOnly(2026, 11, hasta), PageSize = pageSize,
        };
        // Subscribed before the company is chosen, so the load that selecting it starts is checked
        // for thread use as well.
        vm.PropertyChanged += (_, _) => _offUi |= !Dispatcher.UIThread.CheckAccess();
        vm.EmpresaSeleccionada = s.Andes;
        await BandejaSireTests.Until(() => vm.StatusMessage.StartsWith("Mostrando"));
        return (vm, client);
    }

    [AvaloniaFact]
    public async Task Sync_fills_its_screen_by_the_job_poll_and_another_open_screen_by_the_stream()
    {
        // The watcher opens on the same range but never syncs. Per the test's name, its one item
        // has to come through the stream, not through a job poll.
        var (watcher, _) = await ScreenAsync(1, 10);
        var (vm, client) = await ScreenAsync(1, 10);

        await vm.SincronizarCommand.ExecuteAsync(null);
        var jobId = vm.ActiveJob!.JobId;

        Assert.True(vm.IsImporting);
        // Days 1 to 10 hold only document 123 (issued on 11-05). So both screens settle at one
        // item once the job ends.
        await BandejaSireTests.Until(() => !vm.IsImporting && vm.Items.Count == 1 && watcher.Items.Count == 1);
        // After it ends, the server's active-jobs list still reports this job, marked completed.
        Assert.Contains((await client.GetActiveJobsAsync(vm.EmpresaSeleccionada!.Id, default)).Value!, j => j.JobId == jobId && j.IsCompleted);
        Assert.Equal(123, watcher.Items[0].Numero);
        Assert.False(_offUi);
        watcher.Dispose();
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Pages_downloads_and_a_reupload_counts_as_duplicate()
    {
        // Days 11 to 20 hold documents 10 and 131. With pageSize 1 that gives Total 2, so the
        // first page has 1 item out of TotalPages 2.
        var (vm, _) = await ScreenAsync(11, 20, pageSize: 1);
        await vm.SincronizarCommand.ExecuteAsync(null);
        await BandejaSireTests.Until(() => !vm.IsImporting && vm.Total == 2);

        Assert.Equal((1, 2), (vm.Items.Count, vm.TotalPages));
        await vm.PaginaSiguienteCommand.ExecuteAsync(null);
        Assert.Equal((2, 1), (vm.Page, vm.Items.Count));

        vm.ItemSeleccionado = vm.Items[0];
        var path = Path.Combine(server.RunDir, "reupload.xml");
        // The downloaded XML is uploaded again unchanged, so the server already holds it and
        // reports it as the one duplicate.
        await vm.DescargarSeleccionadoCommand.ExecuteAsync(path);
        await vm.SubirXmlManualCommand.ExecuteAsync(path);
        Assert.Equal("reupload.xml: 0 ingresado(s), 1 duplicado(s), 0 rechazado(s), 0 error(es).", vm.StatusMessage);
        Assert.False(_offUi);
        vm.Dispose();
    }
}
