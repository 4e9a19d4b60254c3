/*
 * Named setup wizard steps; None is the default, zero value.
 */
namespace Garbebex.Desktop.Services;

public enum WizardStep
{
    None,
    SignupOwner,
    InitVault,
    PlanLicencia,
    RegistroHost,
    BindMobile,
    AddFirstEmpresa
}
