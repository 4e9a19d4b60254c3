namespace Garbebex.Desktop.Services;

/// <summary>
/// Decide con qué paso arranca el wizard según la sesión guardada y el estado del servidor, en el
/// orden del wizard. <see cref="WizardStep.None"/> significa que no falta ningún paso (o que el
/// servidor no responde y el dashboard muestra la caída).
/// </summary>
public sealed class WizardStepResolver
{
    private readonly IGarbebexApiClient _api;
    private readonly ISessionStore _session;

    public WizardStepResolver(IGarbebexApiClient api, ISessionStore session)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public async Task<WizardStep> ResolveAsync()
    {
        // Sin sesión (o con una vencida) se vuelve al paso 1, que también loguea a un OWNER existente.
        if (string.IsNullOrEmpty(_session.LoadJwt())) return WizardStep.SignupOwner;
        var empresas = await _api.ListEmpresasAsync(CancellationToken.None).ConfigureAwait(false);
        if (empresas.Outcome == GarbebexApiOutcome.Unauthorized) return WizardStep.SignupOwner;

        var health = await _api.GetHealthAsync(CancellationToken.None).ConfigureAwait(false);
        if (health.Outcome != GarbebexApiOutcome.Ok || health.Value is null) return WizardStep.None;
        var h = health.Value;

        if (h.Vault?.Status is "uninitialized" or "sealed" or "locked") return WizardStep.InitVault;
        if (h.Licensing?.Status == "no_license_yet") return WizardStep.PlanLicencia;
        // Registro y celular se pueden saltear: solo se ofrecen mientras falte la primera empresa.
        if (empresas.Value is { Length: > 0 }) return WizardStep.None;
        if (h.Registry?.Status == "never_registered") return WizardStep.RegistroHost;
        if (h.Auth?.TwoFactor?.DevicesRegistered == 0) return WizardStep.BindMobile;
        return WizardStep.AddFirstEmpresa;
    }
}
