/*
 * Shortens a string longer than MaxLength by adding a two-character ellipsis at the end, the start
 * or the middle, according to Mode. Offset sets how many characters are kept before or after the
 * ellipsis. Convert clamps and writes back Offset in Suffix and Middle modes, so one call can
 * change the results of later calls. Any exception falls back to a plain cut at MaxLength.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Converters
{
    public partial class StringTruncateByOffsetConverter : ObservableObject, IValueConverter
    {
        private const string ELLIPSIS = "..";

        [ObservableProperty]
        private TruncateMode _mode = TruncateMode.Middle;
        [ObservableProperty]
        private int _maxLength = int.MaxValue;
        [ObservableProperty]
        private int _offset = 0;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string input) return value;
            
            // A MaxLength of zero or less disables truncation, and so does input that already
            // fits.
            if (MaxLength <= 0 || input.Length <= MaxLength) return input;

            try
            {
                switch (Mode)
                {
                    case TruncateMode.Prefix:
                        // An invalid Offset gives a hard cut at MaxLength with no ellipsis;
                        // otherwise a 10-character input with MaxLength 6 and Offset 0 keeps 4
                        // characters and adds "..".
                        if(Offset < 0 || Offset + ELLIPSIS.Length > MaxLength) return input.Substring(0, Math.Max(0, MaxLength));
                        return input.Substring(0, Offset > 0 ? Offset : MaxLength - ELLIPSIS.Length) + ELLIPSIS;

                    case TruncateMode.Suffix:
                        // Offset is the count of trailing characters kept and defaults to
                        // MaxLength minus 2; for example, MaxLength 6 gives ".." plus the last 4
                        // characters.
                        if (Offset <= 0) Offset = Math.Max(0, MaxLength - ELLIPSIS.Length);
                        if(Offset + ELLIPSIS.Length > MaxLength) 
                        {
                            Offset = Math.Max(0, MaxLength - ELLIPSIS.Length);
                        }
                        // With MaxLength 1 or 2 the kept count is 0, so only the ellipsis is
                        // returned.
                        if (Offset == 0) return ELLIPSIS;
                        return ELLIPSIS + input.Substring(input.Length - Offset, Offset);

                    case TruncateMode.Middle:
                        if (Offset < 0) Offset = 0;

                        // Offset is the head length and available is the tail length; with Offset
                        // 0 the tail defaults to MaxLength minus 2, which matches Suffix output.
                        int available = Offset > 0 ? Offset : Math.Max(0, MaxLength - Offset - ELLIPSIS.Length);
                        if(Offset + ELLIPSIS.Length > MaxLength) Offset = Math.Max(0, MaxLength - ELLIPSIS.Length);  
                                  
                        
                        // Caps the tail so that head, ellipsis and tail fit MaxLength; for
                        // example, MaxLength 10 with Offset 3 keeps 3 head and 3 tail characters,
                        // giving 8 characters.
                        available = Math.Max(0, Math.Min(available, MaxLength - Offset - ELLIPSIS.Length));

                        string head = Offset > 0 ? input.Substring(0, Offset) : string.Empty;
                        
                        string tail = available > 0 
                            ? input.Substring(Math.Max(0, input.Length - available), available) 
                            : string.Empty;

                        return head + ELLIPSIS + tail;
                    default:
                        return input;
                }
            }
            catch
            {
                // fallback to simple prefix truncation
                return (input.Length > MaxLength) ? input.Substring(0, MaxLength) : input;
            }
        }

        /// <summary>
        /// Returning DoNothing leaves the binding source unchanged, because a truncated string
        /// cannot be restored.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => BindingOperations.DoNothing;
    }
}
