using Avalonia.Controls;

namespace Garbebex.Desktop.Views;

/// <summary>Los toasts de un <c>IToastService</c>, abajo a la derecha sobre el contenido del diálogo.</summary>
public partial class ToastHostView : UserControl
{
    public ToastHostView()
    {
        InitializeComponent();
    }
}
