/*
 * Converts a boolean binding value to one of two configurable doubles, 1.0 for true and 0.0 for
 * false by default, and maps back by comparing with True.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class BoolToDoubleConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        double _true = 1.0;

        [ObservableProperty]
        double _false = 0.0;

        /// <summary>
        /// Null and non-bool inputs take the False branch.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) 
            => object.Equals(value, true) ? True : False;

        /// <summary>
        /// Both sides are compared as boxed objects, so an int 1 does not equal a True of 1.0 and
        /// maps back to false.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) 
            => object.Equals(value, True);
    }
}
