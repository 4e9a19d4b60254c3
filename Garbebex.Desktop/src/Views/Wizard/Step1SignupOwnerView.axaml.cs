/*
 * Code-behind for a user control that only builds its content, when constructed, from the XAML
 * markup tied to its type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;

namespace Garbebex.Desktop.Views.Wizard
{
    public partial class Step1SignupOwnerView : UserControl
    {
        public Step1SignupOwnerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Without this load the control has no children and shows nothing.
        /// </summary>
        private void InitializeComponent() =>
            AvaloniaXamlLoader.Load(this);
    }
}
