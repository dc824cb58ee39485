using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class EnumerableToBooleanConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        private bool _empty = default;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null and non-enumerable values are answered as if the sequence were empty.
            if (value is not IEnumerable enumerable)
            {
                return Empty;
            }

            // NOTE: Respect the constraint that the option must be an
            // `IEnumerable` object under the assumptions that're indifferent
            // of whether the given enumerable is resettable or not.
            var enumerator = enumerable.GetEnumerator();
            // Only the first element is requested, so a lazy or long sequence costs one step;
            // disposable enumerators are released.
            using var disposable = enumerator as IDisposable;

            // Empty flips the meaning: false gives true for non-empty input, and true gives true
            // for empty input.
            return enumerator.MoveNext() == false
                ? Empty
                : Empty == false;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            null;
    }
}
