using Avalonia.Controls;

namespace Garbebex.Desktop.Views.Wizard;

public partial class Step5BindMobileView : UserControl
{
    /// <summary>
    /// Code-behind only loads markup; QR, status and commands come from Step5BindMobileViewModel.
    /// </summary>
    public Step5BindMobileView()
    {
        InitializeComponent();
    }
}
