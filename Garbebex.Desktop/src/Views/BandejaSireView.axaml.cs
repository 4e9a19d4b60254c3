/*
 * Avalonia user control that builds its visual tree from the paired XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garbebex.Desktop.Views;

public partial class BandejaSireView : UserControl
{
    public BandejaSireView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
