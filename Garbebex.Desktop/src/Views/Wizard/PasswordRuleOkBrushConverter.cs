using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Garbebex.Desktop.Views.Wizard;

/// <summary>
/// Verde para una regla de contraseña cumplida, gris para una pendiente.
/// </summary>
public sealed class PasswordRuleOkBrushConverter : IValueConverter
{
    private static readonly IBrush Ok = new SolidColorBrush(Color.FromRgb(0x80, 0xE0, 0xA0));
    private static readonly IBrush Pending = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Ok : Pending;

    /// <summary>
    /// Returns null because the rule bindings only flow one way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
