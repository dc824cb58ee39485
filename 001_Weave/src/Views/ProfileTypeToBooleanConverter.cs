/*
 * Yields true when the bound value equals the configured publishing profile type, flipped when
 * Invert is set.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Models;

namespace Weave.Views;

public partial class ProfileTypeToBooleanConverter : ObservableObject, IValueConverter
{
    [ObservableProperty]
    private PublishingProfileType _type;

    [ObservableProperty]
    private bool _invert;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value or a value of another type compares unequal, so it gives false before any
        // inversion.
        var isMatch = Equals(value, Type);
        return Invert ? !isMatch : isMatch;
    }

    /// <summary>
    /// Only converts one way: converting back always returns null.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;
}
