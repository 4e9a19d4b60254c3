/*
 * Avalonia user control whose constructor builds its layout from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace Garbebex.Desktop.Views.Preliquidacion;

public partial class PreliquidacionView : UserControl
{
    public PreliquidacionView()
    {
        InitializeComponent();
    }
}
