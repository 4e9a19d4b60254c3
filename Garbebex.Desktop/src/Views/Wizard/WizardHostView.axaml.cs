/*
 * Backs the wizard host view and supplies a binding converter that paints a step white when its
 * bound flag is true and grey otherwise.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Data.Converters;
using System.Globalization;

namespace Garbebex.Desktop.Views.Wizard;

public partial class WizardHostView : UserControl
{
    public WizardHostView()
    {
        InitializeComponent();
    }
}

public class ActiveStepBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any value that is not a true bool falls to grey, and each such call builds a new
        // grey brush.
        return value is bool b && b ? Brushes.White : new SolidColorBrush(Color.FromRgb(130, 130, 130));
    }
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
