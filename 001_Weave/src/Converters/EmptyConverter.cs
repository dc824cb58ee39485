/*
 * Passes the bound value through unchanged in both directions, including null, and performs no
 * type coercion of its own.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Weave.Converters;

public class EmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value;
}
