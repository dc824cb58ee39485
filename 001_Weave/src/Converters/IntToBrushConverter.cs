/*
 * Highlights one integer: a bound value equal to the Value property gets SelectedBrush, and any
 * other value gets UnselectedBrush.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class IntToBrushConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        int _value = 0;

        [ObservableProperty]
        IBrush _selectedBrush;

        [ObservableProperty]
        IBrush _unselectedBrush;

        /// <summary>
        /// Equality is on boxed objects, so the bound value must be an int; a long or double with
        /// the same number gets UnselectedBrush.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, Value) ? SelectedBrush : UnselectedBrush;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => object.Equals(value, SelectedBrush);
    }
}
