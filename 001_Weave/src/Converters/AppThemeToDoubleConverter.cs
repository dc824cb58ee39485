/*
 * Maps an AppTheme binding value to a double: 1.0 when it equals the AppTheme given as the
 * converter parameter, otherwise 0.2.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Weave.Models;

namespace Weave.Converters
{
    public class AppThemeToDoubleConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is AppTheme value1 && parameter is AppTheme value2)
                return value1 == value2 ? 1.0 : 0.2;
            
            // A value or parameter that is not an AppTheme, including null, falls back to the
            // unmatched 0.2 rather than failing.
            return 0.2;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
