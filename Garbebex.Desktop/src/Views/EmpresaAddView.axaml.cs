/*
 * Code-behind for a user control whose layout comes from its paired XAML markup, loaded once when
 * the control is constructed.
 */
#pragma warning disable CS0105

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garbebex.Desktop.Views;

public partial class EmpresaAddView : UserControl
{
    public EmpresaAddView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// AvaloniaXamlLoader.Load builds the markup's controls onto this instance, so the control has
    /// no content until the constructor calls this.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
