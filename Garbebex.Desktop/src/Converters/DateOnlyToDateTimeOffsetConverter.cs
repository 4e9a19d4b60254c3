using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Garbebex.Desktop.Converters;

/// <summary>
/// Puente entre un <see cref="DateOnly"/> del view model y <c>DatePicker.SelectedDate</c>; borrar la
/// fecha en el picker no cambia el valor.
/// </summary>
public sealed class DateOnlyToDateTimeOffsetConverter : IValueConverter
{
    public static readonly DateOnlyToDateTimeOffsetConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateOnly d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue)) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTimeOffset dto ? DateOnly.FromDateTime(dto.DateTime) : BindingOperations.DoNothing;
}
