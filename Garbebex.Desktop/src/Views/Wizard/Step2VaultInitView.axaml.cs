using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Garbebex.Desktop.Views.Wizard;

public partial class Step2VaultInitView : UserControl
{
    /// <summary>
    /// Form state, validation and submit come from bound Step2VaultInitViewModel; no code-behind logic.
    /// </summary>
    public Step2VaultInitView()
    {
        InitializeComponent();
    }
}
