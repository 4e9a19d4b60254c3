/*
 * Tests of the Preliquidación view model against the running server, for ANDES and period 2026-11.
 * ScreenAsync takes the session from BandejaSireTests.AndesScreenAsync, loads the companies and
 * selects ANDES from that list. The tests calculate, save the regime and classification, and flip
 * one purchase's exclusion. They check HasError (printing ErrorMessage on failure), the snapshot
 * and the reloaded data. Because tests share the fixture's database, each accepts state left by
 * the others: CALCULADA or RECALCULADA, and compras imported only when missing.
 */
using Garbebex.Desktop.Services;
using Garbebex.Desktop.Services.Preliquidacion;
using Garbebex.Desktop.ViewModels;
using Garbebex.Desktop.ViewModels.Preliquidacion;

namespace Garbebex.Desktop.Tests;

/// <summary>Issue 10, screen 8: Preliquidación of the sample company ANDES for 2026-11.</summary>
[Collection(DesktopServerCollection.Name)]
public class PreliquidacionScreenTests(DesktopServerFixture server)
{
    private async Task<(PreliquidacionViewModel Vm, GarbebexApiClient Api)> ScreenAsync()
    {
        var s = await BandejaSireTests.AndesScreenAsync(server);
        var client = new PreliquidacionApiClient(new HttpClient { BaseAddress = server.Client.BaseAddress }, s.Session);
        var vm = new PreliquidacionViewModel(client, s.Api) { Periodo = new DateOnly(2026, 11, 1) };
        await vm.LoadEmpresasCommand.ExecuteAsync(null);
        // The entry is taken from vm.Empresas rather than reusing s.Andes, so it is the object the
        // view model itself loaded.
        vm.EmpresaSeleccionada = vm.Empresas.Single(e => e.Id == s.Andes.Id);
        return (vm, s.Api);
    }

    [Fact]
    public async Task Calcular_shows_the_snapshot_its_rules_version_and_history()
    {
        var (vm, _) = await ScreenAsync();

        await vm.CalcularCommand.ExecuteAsync(null);

        Assert.False(vm.HasError, vm.ErrorMessage);
        Assert.False(string.IsNullOrEmpty(vm.RulesVersion));
        // Either event type passes, since an earlier test on the same database may already have
        // calculated this period.
        Assert.Contains(vm.Eventos, e => e.EventType is "CALCULADA" or "RECALCULADA" && e.CreatedAt != default && e.CreatedBy is not null);
    }

    [Fact]
    public async Task Regimen_and_clasificacion_are_saved_and_recalculated()
    {
        var (vm, _) = await ScreenAsync();
        vm.RegimenTributarioSeleccionado = "RMT";

        // Saving under RMT first gives a RegimenRenta value to compare against after switching to
        // GENERAL.
        await vm.GuardarRegimenCommand.ExecuteAsync(null);
        Assert.False(vm.HasError, vm.ErrorMessage);
        var rmt = vm.Snapshot!.RegimenRenta;
        (vm.RubroSeleccionado, vm.RegionSeleccionada, vm.RegimenTributarioSeleccionado) = ("RESTAURANTE", "AMAZONIA", "GENERAL");
        await vm.GuardarClasificacionCommand.ExecuteAsync(null);
        // The classification is saved before the regime, and the recalculated snapshot must no
        // longer show the RMT income regime.
        await vm.GuardarRegimenCommand.ExecuteAsync(null);

        Assert.False(vm.HasError, vm.ErrorMessage);
        Assert.NotEqual(rmt, vm.Snapshot!.RegimenRenta);
        // Reloading the companies shows that the three values were stored on the server and not
        // only on the view model.
        await vm.LoadEmpresasCommand.ExecuteAsync(null);
        Assert.Contains(vm.Empresas, e => (e.Rubro, e.RegionTributaria, e.RegimenTributario) == ("RESTAURANTE", "AMAZONIA", "GENERAL"));
    }

    [Fact]
    public async Task Compras_exclusion_is_saved_and_reloaded()
    {
        var (vm, api) = await ScreenAsync();
        var bandeja = new BandejaSireViewModel(api) { EmpresaSeleccionada = vm.EmpresaSeleccionada, Periodo = "202611" };
        await bandeja.DescargarCommand.ExecuteAsync(null); // the period's compras (RCE), imported unless already there
        await vm.LoadComprasCommand.ExecuteAsync(null);
        var compra = vm.Compras.First();
        // The flag is flipped relative to the stored value, so the test holds whatever state
        // earlier runs left.
        compra.Excluido = !compra.ExcluidoOriginal;

        await vm.GuardarExclusionesCommand.ExecuteAsync(null);

        Assert.False(vm.HasError, vm.ErrorMessage);
        // After saving, the stored value (ExcluidoOriginal) must equal the new flag.
        Assert.Equal(compra.Excluido, vm.Compras.Single(c => c.Id == compra.Id).ExcluidoOriginal);
    }
}
