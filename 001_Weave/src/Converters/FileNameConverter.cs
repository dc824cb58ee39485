/*
 * Reduces a path string to its file name, with or without the extension depending on
 * IncludeExtension; non-string values pass through unchanged.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class FileNameConverter : ObservableObject, IValueConverter
    {
        [ObservableProperty]
        bool _includeExtension = false;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string path)
            {
                // For example "docs/slide.md" gives "slide" by default and "slide.md" with
                // IncludeExtension; a path ending in a separator gives an empty string.
                return IncludeExtension
                    ? Path.GetFileName(path)
                    : Path.GetFileNameWithoutExtension(path);
            }

            return value;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
