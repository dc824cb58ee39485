/*
 * Avalonia binding converters for views built over XML elements. One picks a brush by checking
 * whether a bound element is the currently selected element. The other turns an element's "bname"
 * attribute into an abbreviation taken from a shared lookup table.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Weave.Utils;

namespace Weave.ViewModels
{
    /// <summary>
    /// The two brushes are styled properties, so XAML can set or bind them; both default to
    /// transparent.
    /// </summary>
    public class XElementToBrushConverter : AvaloniaObject, IMultiValueConverter
    {
        public static readonly StyledProperty<IBrush> SelectedBrushProperty =
            AvaloniaProperty.Register<XElementToBrushConverter, IBrush>(
                nameof(SelectedBrush), Brushes.Transparent);

        public static readonly StyledProperty<IBrush> UnselectedBrushProperty =
            AvaloniaProperty.Register<XElementToBrushConverter, IBrush>(
                nameof(UnselectedBrush), Brushes.Transparent);

        public IBrush SelectedBrush
        {
            get => GetValue(SelectedBrushProperty);
            set => SetValue(SelectedBrushProperty, value);
        }

        public IBrush UnselectedBrush
        {
            get => GetValue(UnselectedBrushProperty);
            set => SetValue(UnselectedBrushProperty, value);
        }

        /// <summary>
        /// values[0] is the element being drawn and values[1] is the current selection, so at least
        /// two values are needed. Anything that is not an XElement becomes null through "as", and
        /// two nulls count as a match and give SelectedBrush. The test compares object references,
        /// not element content.
        /// </summary>
        public object Convert(IList<object> values,
                  Type targetType,
                  object parameter,
                  CultureInfo culture)
        {
            var xElement = values[0] as XElement;
            var selectedElement = values[1] as XElement;

            if (xElement != selectedElement)
                return UnselectedBrush;
            else
                return SelectedBrush;
        }
    }

    public class BookNameAttributeConverter : IValueConverter
    {
        /// <summary>
        /// Built once, when the class is first used, and shared by every instance of the converter.
        /// </summary>
        private static Dictionary<string,string> _abbreviations = ScriptureUtils.GetAbbreviations();

        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // Returns null when the value is not an XElement or when its code has no entry in the
            // table.
            if (value is XElement element)
            {
                string code = element.Attribute("bname")?.Value ?? "";
                if (_abbreviations.TryGetValue(code, out string? abbreviation))
                    return abbreviation;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            // One-way only: nothing maps an abbreviation back to an element.
            throw new NotSupportedException();
        }
    }
}
