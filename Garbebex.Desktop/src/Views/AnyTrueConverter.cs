/*
 * Multi-binding converter that returns true when at least one bound value is the boolean true; an
 * empty list, nulls and non-boolean values all give false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Garbebex.Desktop.Views;

public sealed class AnyTrueConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        foreach (object? value in values)
        {
            if (value is true)
            {
                return true;
            }
        }

        return false;
    }
}
