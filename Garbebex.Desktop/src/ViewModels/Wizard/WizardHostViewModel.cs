using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Garbebex.Desktop.Services;

namespace Garbebex.Desktop.ViewModels.Wizard;

/// <summary>
/// Host del wizard inicial. Cambia <see cref="CurrentStep"/> y monta el viewmodel del paso activo.
/// </summary>
/// <remarks>
/// Flujo:
/// SignupOwner -&gt; InitVault -&gt; PlanLicencia -&gt; RegistroHost -&gt; BindMobile -&gt; AddFirstEmpresa.
/// Al terminar el último paso se invoca <see cref="OnWizardFinished"/>.
/// </remarks>
public sealed partial class WizardHostViewModel : ObservableObject
{
    private readonly IGarbebexApiClient _api;
    private readonly ISessionStore _session;

    /// <summary>
    /// Each IsStep* flag is computed from CurrentStep and refreshes only through these attributes.
    /// A new step needs both a flag and a matching attribute here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1))]
    [NotifyPropertyChangedFor(nameof(IsStep2))]
    [NotifyPropertyChangedFor(nameof(IsStepPlanLicencia))]
    [NotifyPropertyChangedFor(nameof(IsStepRegistroHost))]
    [NotifyPropertyChangedFor(nameof(IsStepBindMobile))]
    [NotifyPropertyChangedFor(nameof(IsStep3))]
    private WizardStep _currentStep;

    [ObservableProperty]
    private object? _currentStepViewModel;

    /// <summary>
    /// Constructor con DI manual. <see cref="IGarbebexApiClient"/> y <see cref="ISessionStore"/> son cross-cutting;
    /// los viewmodels por paso se resuelven via <see cref="WizardStep"/>.
    /// <para>
    /// <paramref name="initialStep"/> es el paso con el que arranca el wizard.
    /// <paramref name="onWizardFinished"/> lo invoca el último paso al terminar.
    /// </para>
    /// </summary>
    public WizardHostViewModel(IGarbebexApiClient api, ISessionStore session, WizardStep initialStep, Action? onWizardFinished = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // This is the only place the callback can be set, because the property has only a getter.
        OnWizardFinished = onWizardFinished;

        // If initialStep equals the enum's default value, the generated setter sees no change and
        // skips OnCurrentStepChanged; only then is the step viewmodel built here.
        CurrentStep = initialStep;
        if (CurrentStepViewModel is null) BuildStepViewModel();
    }

    /// <summary>Helpers para activar la pestaña del stepper sin enumerar el enum en la view.</summary>
    public bool IsStep1 => CurrentStep == WizardStep.SignupOwner;
    public bool IsStep2 => CurrentStep == WizardStep.InitVault;
    public bool IsStepPlanLicencia => CurrentStep == WizardStep.PlanLicencia;
    public bool IsStepRegistroHost => CurrentStep == WizardStep.RegistroHost;
    public bool IsStepBindMobile => CurrentStep == WizardStep.BindMobile;
    public bool IsStep3 => CurrentStep == WizardStep.AddFirstEmpresa;

    /// <summary>Callback del host que se dispara al terminar el último paso del wizard.</summary>
    public Action? OnWizardFinished { get; }

    /// <summary>
    /// Hook source-generated: se invoca cuando cambia <see cref="CurrentStep"/>.
    /// Reconstruye el viewmodel del paso activo.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Convención del source generator [ObservableProperty].")]
    partial void OnCurrentStepChanged(WizardStep value) => BuildStepViewModel();

    private void BuildStepViewModel()
    {
        // A new viewmodel is created on every step change, so nothing entered in a step survives
        // if that step is shown again. An enum value not listed here leaves no step viewmodel
        // (null).
        CurrentStepViewModel = CurrentStep switch
        {
            WizardStep.SignupOwner => new Step1SignupOwnerViewModel(_api, _session, () => CurrentStep = WizardStep.InitVault),
            WizardStep.InitVault => new Step2VaultInitViewModel(_api, () => CurrentStep = WizardStep.PlanLicencia),
            WizardStep.PlanLicencia => new Step3PlanLicenciaViewModel(_api, () => CurrentStep = WizardStep.RegistroHost),
            WizardStep.RegistroHost => new Step4RegistroHostViewModel(_api, () => CurrentStep = WizardStep.BindMobile),
            WizardStep.BindMobile => new Step5BindMobileViewModel(_api, () => CurrentStep = WizardStep.AddFirstEmpresa),
            WizardStep.AddFirstEmpresa => new EmpresaAddViewModel(_api, _ => OnWizardFinished?.Invoke()),
            _ => null
        };
    }
}
