/*
 * Runs each step of the first-run wizard through its view model and the desktop GarbebexApiClient
 * against the shared running server. Most tests start from server.OwnerAsync and copy the owner's
 * token into a MemorySession. VaultSteps locks or reopens the vault so that a step finds the
 * server state it needs, and tests that depend on an open vault open it first because the tests
 * share one server. Each step reports completion through a callback that sets a local flag.
 * CountingHandler counts requests per path so the mobile-binding test can check how often the QR
 * code and /health are requested.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Garbebex.Desktop.Models.Api;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.ViewModels;
using Garbebex.Desktop.ViewModels.Wizard;
using Garbebex.Server.Tests;

namespace Garbebex.Desktop.Tests;

/// <summary>Issue 10, screens 1-6: the first-run wizard's steps through their view models and the real API client.</summary>
[Collection(DesktopServerCollection.Name)]
public class WizardTests(DesktopServerFixture server)
{
    /// <summary>
    /// Copies the owner client's bearer token into a fresh in-memory session, so the API client
    /// sends the same JWT.
    /// </summary>
    private static MemorySession Session(HttpClient owner) => new(owner.DefaultRequestHeaders.Authorization!.Parameter);

    [Fact]
    public async Task Resolver_opens_the_first_step_the_server_state_still_needs()
    {
        var owner = await server.OwnerAsync();
        // Both a session with no JWT and one holding a string that is not a JWT must send the
        // resolver back to the owner signup step.
        foreach (var none in new[] { new MemorySession(), new MemorySession("no-es-un-jwt") })
            Assert.Equal(WizardStep.SignupOwner, await new WizardStepResolver(server.Api(none), none).ResolveAsync());

        var session = Session(owner);
        var resolver = new WizardStepResolver(server.Api(session), session);
        // With the vault locked the resolver stops at InitVault. After it is unlocked, only "not
        // InitVault" is asserted, because the later step depends on other server state.
        await VaultSteps.LockAsync(owner);
        Assert.Equal(WizardStep.InitVault, await resolver.ResolveAsync());
        await VaultSteps.EnsureUnlockedAsync(owner);
        Assert.NotEqual(WizardStep.InitVault, await resolver.ResolveAsync());
    }

    [Fact]
    public async Task Step1_with_the_owner_already_signed_up_logs_in_and_keeps_the_session()
    {
        await server.OwnerAsync();
        // The session starts empty. The step must log in with the existing owner's credentials and
        // save the resulting JWT into it.
        var (session, done) = (new MemorySession(), false);
        var vm = new Step1SignupOwnerViewModel(server.Api(session), session, () => done = true)
        {
            NombreEstudio = "Estudio Ana", Nombre = "Ana Contadora", Email = ServerFixture.OwnerEmail,
            Password = ServerFixture.OwnerPassword, PasswordConfirm = ServerFixture.OwnerPassword,
        };

        await vm.SubmitCommand.ExecuteAsync(null);

        // ErrorMessage is passed as the failure text, so a failing run shows why the step did not
        // finish.
        Assert.True(done, vm.ErrorMessage);
        Assert.Equal(HttpStatusCode.OK, (await server.Authorized(session.LoadJwt()!).GetAsync("/auth/me")).StatusCode);
        // A separate login with a fresh session checks the account itself: it has a session id, an
        // expiry in the future and no second factor.
        var login = (await server.Api(new MemorySession()).LoginAsync(new LoginRequestDto(ServerFixture.OwnerEmail, ServerFixture.OwnerPassword), default)).Value!;
        Assert.True(login.SessionId is not null && login.ExpiresAt > DateTimeOffset.UtcNow && !login.Requires2Fa);
    }

    [Fact]
    public async Task Step2_tells_a_wrong_passphrase_apart_from_an_expired_session_and_the_right_one_opens_the_vault()
    {
        var owner = await server.OwnerAsync();
        // The vault is locked first so Step 2 has a vault to open.
        await VaultSteps.LockAsync(owner);
        var done = false;
        var vm = new Step2VaultInitViewModel(server.Api(Session(owner)), () => done = true)
        {
            // Only the recovery passphrase is wrong on the first submit. The owner secret stays
            // the correct one throughout.
            OwnerSecret = VaultSteps.OwnerSecret,
            RecoveryPassphrase = "otra frase de recuperacion 2026", RecoveryPassphraseConfirm = "otra frase de recuperacion 2026",
        };

        await vm.SubmitCommand.ExecuteAsync(null);
        // A wrong passphrase must give the retry message and must not complete the step.
        Assert.Equal(("La passphrase no es válida. Reintentá.", false), (vm.ErrorMessage, done));

        // The chained assignment sets the passphrase and its confirmation to the correct value in
        // one statement.
        vm.RecoveryPassphrase = vm.RecoveryPassphraseConfirm = VaultSteps.Passphrase;
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(done, vm.ErrorMessage);
        Assert.Equal("ok", (await VaultSteps.StatusAsync(owner)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Step3_refused_licence_shows_the_fallback_and_the_wizard_goes_on()
    {
        var api = server.Api(Session(await server.OwnerAsync()));
        var done = false;
        var vm = new Step3PlanLicenciaViewModel(api, () => done = true);

        await vm.SubmitCommand.ExecuteAsync(null);

        // A refused licence must still complete the step, with the fallback flag set. The server
        // then reports the licensing status as worker_unreachable.
        Assert.True(vm.IsWorkerUnreachableFallback && done);
        Assert.Equal("worker_unreachable", (await api.GetLicensingStatusAsync(default)).Value!.Status);
    }

    [AvaloniaFact]
    public async Task Step4_registered_server_shows_the_studio_code_and_goes_on()
    {
        var done = false;
        // The step gets an empty session, so the registration state is read without a signed-in
        // user. The view model is disposed because it polls.
        using var vm = new Step4RegistroHostViewModel(server.Api(new MemorySession()), () => done = true);

        vm.StartPolling();

        await BandejaSireTests.Until(() => done, 30);
        var machineId = (await server.Client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("machineId").GetString()!;
        // The studio code shown is the first eight characters of the machineId that /health
        // reports.
        Assert.Equal($"Registrado · Código del estudio: {machineId[..8]}", vm.StatusLabel);
    }

    [AvaloniaFact]
    public async Task Step5_shows_one_relay_qr_and_goes_on_when_a_phone_binds()
    {
        var owner = await server.OwnerAsync();
        var calls = new CountingHandler();
        // Every request from this API client goes through CountingHandler, so the test can count
        // calls per path.
        var api = new GarbebexApiClient(new HttpClient(calls) { BaseAddress = server.Client.BaseAddress }, Session(owner));
        // The host starts at BindMobile, and its current step view model must be the Step 5 view
        // model.
        var host = new WizardHostViewModel(api, Session(owner), WizardStep.BindMobile);
        var vm = Assert.IsType<Step5BindMobileViewModel>(host.CurrentStepViewModel);
        // The test waits until the QR code exists and /health has been called at least twice,
        // which shows that polling has continued after the QR code was shown.
        await BandejaSireTests.Until(() => vm.QrImage is not null && calls.Count("/health") >= 2, 30);

        // Registering a phone binds it to the owner. The host must then advance to AddFirstEmpresa
        // on its own.
        await Phone.RegisterAsync(server, owner);

        await BandejaSireTests.Until(() => host.CurrentStep == WizardStep.AddFirstEmpresa, 30);
        var machineId = (await server.Client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("machineId").GetString();
        // The server URL in the QR code must end with the relay path for this server's machineId.
        Assert.EndsWith("/relay/" + machineId, vm.ServerUrl);
        // Although /health is polled repeatedly, the QR code must have been requested exactly
        // once.
        Assert.Equal(1, calls.Count("/auth/mobile-bind/qr"));
    }

    [Fact]
    public async Task Add_empresa_verifies_the_ruc_stores_the_sol_key_and_provisions_the_api_client()
    {
        var owner = await server.OwnerAsync();
        // Other tests lock the vault, so it is reopened before the SOL key is saved.
        await VaultSteps.EnsureUnlockedAsync(owner);
        var api = server.Api(Session(owner));
        Guid? created = null;
        // The callback captures the new company's id for the bootstrap check at the end.
        var vm = new EmpresaAddViewModel(api, id => created = id) { Ruc = "20609876507" };

        await vm.VerifyRucCommand.ExecuteAsync(null);
        // Verifying the RUC fills in the legal name from the lookup and marks the RUC as verified.
        Assert.Equal(("COMERCIAL PACIFICO DEMO E.I.R.L.", true), (vm.RazonSocial, vm.RucVerified));
        (vm.UsuarioSol, vm.ClaveSol) = ("PACIF001", "Pacifico26");
        // An edited RUC must be verified again before Save.
        vm.Ruc = "20609876508";
        // CanExecute is checked right after the edit, so the edit alone must disable Save.
        Assert.False(vm.SaveCommand.CanExecute(null));
        vm.Ruc = "20609876507";
        await vm.VerifyRucCommand.ExecuteAsync(null);
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone, vm.SaveError);
        // A non-null GeneradoEn from the API-client bootstrap shows that saving provisioned the
        // API client for the new company.
        Assert.NotNull((await api.BootstrapClienteApiAsync(created!.Value, default)).Value!.GeneradoEn);
    }

    [Fact]
    public async Task Add_empresa_with_a_wrong_sol_key_says_sunat_refused_it()
    {
        var owner = await server.OwnerAsync();
        await VaultSteps.EnsureUnlockedAsync(owner);
        // The verified state is set directly, so Save runs without a lookup. Only the SOL password
        // is wrong.
        var vm = new EmpresaAddViewModel(server.Api(Session(owner)))
            { Ruc = "20609876507", RazonSocial = "COMERCIAL PACIFICO DEMO E.I.R.L.", RucVerified = true, UsuarioSol = "PACIF001", ClaveSol = "equivocada" };

        await vm.SaveCommand.ExecuteAsync(null);

        // The refusal message is shown and the view model is not marked done.
        Assert.Equal(("SUNAT rechazó la clave SOL. Verificá usuario + clave y volvé a crear la empresa.", false), (vm.SaveError, vm.IsDone));
    }

    /// <summary>
    /// Wraps a real HttpClientHandler, so requests still reach the server while they are counted.
    /// </summary>
    private sealed class CountingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        private readonly ConcurrentDictionary<string, int> _calls = new();

        /// <summary>
        /// A path that was never requested counts as 0.
        /// </summary>
        public int Count(string path) => _calls.GetValueOrDefault(path);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Each call is counted after its response arrives, keyed by AbsolutePath, so query
            // strings do not split the counts. A request that throws is never counted.
            _calls.AddOrUpdate(request.RequestUri!.AbsolutePath, 1, (_, n) => n + 1);
            return response;
        }
    }
}
