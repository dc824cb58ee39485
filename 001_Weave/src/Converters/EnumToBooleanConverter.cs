/*
 * Tests whether a bound enum value equals the enum given as the converter parameter, returning a
 * boolean that the Inverted flag flips.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class EnumToBooleanConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        bool _inverted = false;
        
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or non-enum inputs return Inverted itself, which is false normally and true
            // when inverted, the same result as a mismatch.
            if (value == null || parameter == null) return Inverted;
            // Equals on boxed enums also requires the same enum type, so two different enum types
            // with equal underlying numbers count as a mismatch.
            if (value.GetType().IsEnum && parameter.GetType().IsEnum)
                return (!Inverted ? value.Equals(parameter) : !value.Equals(parameter));
            
            return Inverted;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
