using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Garbebex.Desktop.Views;

/// <summary>
/// true cuando el valor es igual al parámetro (p. ej. el libro activo de un RadioButton). De vuelta,
/// solo el radio que se marca escribe su parámetro; el que se desmarca no cambia nada.
/// </summary>
public sealed class StringEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value as string, parameter as string, StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? parameter : BindingOperations.DoNothing;
}
