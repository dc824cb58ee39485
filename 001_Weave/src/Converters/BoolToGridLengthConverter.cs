/*
 * Converts a boolean to a grid row or column size, Auto when true and a zero length when false by
 * default, and maps back by matching the True length.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class BoolToGridLengthConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        GridLength _true = GridLength.Auto;

        [ObservableProperty]
        GridLength _false = new GridLength(0);

        /// <summary>
        /// Anything other than a boxed true, including null, gives the False length.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, true) ? True : False;

        /// <summary>
        /// Only a GridLength equal to True maps back to true; a zero length or any other size gives
        /// false.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, True);
    }
}
