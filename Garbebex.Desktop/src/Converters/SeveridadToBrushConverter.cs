/*
 * Maps an observation's severity string to one of three brushes for UI binding. The brushes are
 * built once as static fields and reused on every conversion.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Garbebex.Desktop.Converters;

/// <summary>
/// Color de la severidad de una observación: ERROR rojo, WARNING amarillo, el resto gris.
/// </summary>
public sealed class SeveridadToBrushConverter : IValueConverter
{
    private static readonly IBrush Error = new SolidColorBrush(Color.FromRgb(0xE8, 0x90, 0x90));
    private static readonly IBrush Warning = new SolidColorBrush(Color.FromRgb(0xF0, 0xD0, 0x60));
    private static readonly IBrush Info = new SolidColorBrush(Color.FromRgb(0xA3, 0xB0, 0xC1));

    /// <summary>
    /// Matching is exact and case-sensitive, so null, lowercase text and non-string values all fall
    /// through to the Info brush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "ERROR" => Error,
        "WARNING" => Warning,
        _ => Info,
    };

    /// <summary>
    /// The conversion is one-way: any value written back from the view becomes null.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
