/*
 * Value converter that shortens strings longer than MaxLength, keeping the text after the last
 * separator and putting two dots before it; converting back does nothing.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace Weave.Converters;

public partial class StringTruncateBySeparatorConverter : ObservableObject, IValueConverter
{
    [ObservableProperty] private int _maxLength = int.MaxValue;
    [ObservableProperty] private char _truncationChar = Path.DirectorySeparatorChar;
    [ObservableProperty] private bool _keepCharInSuffix;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string text || string.IsNullOrEmpty(text)) return value;
        // A zero or negative MaxLength turns truncation off.
        if (MaxLength <= 0 || text.Length <= MaxLength) return text;

        const string ellipsis = "..";

        // The limit leaves no room for the ellipsis, so the string is simply cut to a prefix.
        if (MaxLength <= ellipsis.Length)
            return text.Substring(0, Math.Max(0, MaxLength));

        var lastSepIndex = text.LastIndexOf(TruncationChar);
        if (lastSepIndex < 0)
        {
            var keep = Math.Max(0, MaxLength - ellipsis.Length);
            return ellipsis + text.Substring(Math.Max(0, text.Length - keep), keep);
        }

        // When KeepCharInSuffix is set, the suffix starts with the separator itself.
        var suffixStart = KeepCharInSuffix
            ? lastSepIndex
            : Math.Min(lastSepIndex + 1, text.Length);

        var suffix = text.Substring(suffixStart);
        var remaining = MaxLength - ellipsis.Length - suffix.Length;

        // The suffix alone is too long, so only its tail is kept, e.g. MaxLength 6 with suffix
        // "longname.cs" gives "..e.cs".
        if (remaining <= 0)
        {
            var available = Math.Max(0, MaxLength - ellipsis.Length);
            if (available == 0) return ellipsis;
            return ellipsis + suffix.Substring(Math.Max(0, suffix.Length - available), available);
        }

        // "src/app/main.cs" with MaxLength 12 gives suffix "main.cs" and remaining 3, so the
        // result is "src..main.cs".
        return text.Substring(0, remaining) + ellipsis + suffix;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
