/*
 * One-way converter showing a Formula as its FileName and passing other values through unchanged;
 * converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Weave.Models;

namespace Weave.Views;

public class FormulaFileNameConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is Formula formula ? formula.FileName : value;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
