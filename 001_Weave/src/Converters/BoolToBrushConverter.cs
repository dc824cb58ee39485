/*
 * Chooses between two configurable brushes from a boolean binding value, and maps a brush back to
 * a boolean by comparing it with TrueValue.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class BoolToBrushConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        IBrush _trueValue;

        [ObservableProperty]
        IBrush _falseValue;

        /// <summary>
        /// Only a boxed true selects TrueValue; false, null or any non-bool value yields
        /// FalseValue.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, true) ? TrueValue : FalseValue;

        /// <summary>
        /// Any brush other than TrueValue, including null, converts back to false.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, TrueValue);
    }
}
