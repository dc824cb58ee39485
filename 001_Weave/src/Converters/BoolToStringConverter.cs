/*
 * Turns a boolean into one of two configurable strings, which default to the bool's own ToString
 * text, and converts back by matching the True string.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class BoolToStringConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        string _true = true.ToString();
        
        [ObservableProperty]
        string _false = false.ToString();

        /// <summary>
        /// Null and non-bool inputs produce the False string.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, true) ? True : False;

        /// <summary>
        /// String equality here is exact and case-sensitive, so text that differs from True only in
        /// case maps back to false.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, True);
    }
}
