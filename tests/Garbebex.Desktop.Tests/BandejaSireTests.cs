/*
 * Drives the SIRE inbox view model (Bandeja SIRE) against the running server for the sample
 * company and checks three things: a download of a period, a download that meets an import already
 * running, and a selection change while an import is being polled. AndesScreenAsync builds the
 * owner's HTTP client, an in-memory session holding the owner's token, a desktop API client and
 * the company DTO. Each test starts from these. Until is a polling helper that WizardTests also
 * uses. Tests marked [AvaloniaFact] run on the headless Avalonia UI thread, so the view model's
 * Dispatcher posts can be observed.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.ViewModels;
using Garbebex.Server.Tests;

namespace Garbebex.Desktop.Tests;

/// <summary>Issue 10, screen 7: Bandeja SIRE against the server and the SUNAT/scraper stand-ins (sample company ANDES, 202611).</summary>
[Collection(DesktopServerCollection.Name)]
public class BandejaSireTests(DesktopServerFixture server)
{
    [AvaloniaFact]
    public async Task Descargar_imports_the_period_and_lists_its_records_on_the_ui_thread()
    {
        var s = await AndesScreenAsync(server);
        // The event stream client gets its own HttpClient with an infinite timeout, so a request
        // it keeps open is not cancelled by HttpClient's default 100-second limit.
        using var vm = new BandejaSireViewModel(s.Api, new SireEventStreamClient(
            new HttpClient { BaseAddress = server.Client.BaseAddress, Timeout = Timeout.InfiniteTimeSpan }, s.Session));
        var offUi = false;
        // Any PropertyChanged raised off the UI thread sets the flag, and |= keeps it true once
        // set, so a single stray notification fails the assertion at the end.
        vm.PropertyChanged += (_, _) => offUi |= !Dispatcher.UIThread.CheckAccess();
        await vm.LoadEmpresasCommand.ExecuteAsync(null);
        // The company is taken from the list the load command filled, so the selection is an
        // instance the view model already holds.
        vm.EmpresaSeleccionada = vm.Empresas.Single(e => e.Id == s.Andes.Id);
        (vm.Periodo, vm.LibroActivo) = ("202611", "RVIE");

        await vm.DescargarCommand.ExecuteAsync(null);

        // The sample data yields two RVIE records for 202611. A different count or book changes
        // this exact status string.
        Assert.Equal("2 comprobantes • Periodo 202611 • RVIE", vm.StatusMessage);
        // Every row must carry an id, a number and a total. Assert.False fails if any one of them
        // is null.
        Assert.All(vm.Comprobantes, c => Assert.False(c.Id is null || c.NumeroComprobante is null || c.Total is null));
        Assert.Contains(vm.Comprobantes, c => c.RucCounterparty is not null);
        Assert.False(offUi);
    }

    [Fact]
    public async Task Descargar_while_an_import_of_the_period_runs_says_to_wait()
    {
        var s = await AndesScreenAsync(server);
        // The import for 202610 is started directly through the owner's client. 202 Accepted means
        // it is now running when the view model asks for the same period.
        var first = await s.Owner.PostAsJsonAsync($"/empresas/{s.Andes.Id}/sire/import", new { periodo = "202610", libros = new[] { "RCE" } });
        Assert.Equal(HttpStatusCode.Accepted, first.StatusCode);
        var vm = new BandejaSireViewModel(s.Api) { EmpresaSeleccionada = s.Andes, Periodo = "202610" };

        await vm.DescargarCommand.ExecuteAsync(null);

        Assert.Equal("Ya hay un import en curso para este periodo. Esperá unos segundos…", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task Clearing_the_company_while_an_import_is_polled_drops_the_import()
    {
        var s = await AndesScreenAsync(server);
        var vm = new BandejaSireViewModel(s.Api) { EmpresaSeleccionada = s.Andes, Periodo = "202607" };
        // The command is not awaited, so the test can change the selection while the view model is
        // still polling.
        var descargar = vm.DescargarCommand.ExecuteAsync(null);
        await Until(() => vm.StatusMessage.StartsWith("Consultando a SUNAT"), 30);

        // Clearing the company mid-poll must end the pending command with the selection-changed
        // message and an empty list, instead of loading the import's records.
        vm.EmpresaSeleccionada = null;
        await descargar;

        Assert.Equal(("Selección cambiada — elegí Descargar para cargar el período.", 0), (vm.StatusMessage, vm.Comprobantes.Count));
    }

    /// <summary>The owner's API client on the sample empresa (vault open, SOL key provisioned).</summary>
    public static async Task<(HttpClient Owner, MemorySession Session, GarbebexApiClient Api, EmpresaCreateResponseDto Andes)> AndesScreenAsync(DesktopServerFixture server)
    {
        var (owner, id) = await new SunatJobsTests(server).AndesAsync();
        // The session reuses the bearer token from the owner client's Authorization header, so
        // both clients act as the same user.
        var session = new MemorySession(owner.DefaultRequestHeaders.Authorization!.Parameter);
        var api = server.Api(session);
        // Single throws unless exactly one listed company has the id, which also proves the
        // company is visible through the desktop API.
        return (owner, session, api, (await api.ListEmpresasAsync(default)).Value!.Single(e => e.Id == id));
    }

    public static async Task Until(Func<bool> condition, int seconds = 90)
    {
        // The condition is checked every 200 ms until the deadline. With 30 seconds that is about
        // 150 checks. If the condition already holds, there is no delay at all.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
    }
}
