/*
 * Avalonia user control whose constructor loads the layout defined in its paired markup file.
 */
using Avalonia.Controls;

namespace Garbebex.Desktop.Views.Wizard;

public partial class Step3PlanLicenciaView : UserControl
{
    public Step3PlanLicenciaView()
    {
        InitializeComponent();
    }
}
