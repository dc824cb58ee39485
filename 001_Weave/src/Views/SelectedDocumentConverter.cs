/*
 * Picks one of two settable brushes for a boolean binding value, returning the True brush for true
 * and the False brush otherwise.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Views;

public partial class SelectedDocumentConverter : ObservableObject, IValueConverter
{
	[ObservableProperty]
	private IBrush _true = Brushes.LightYellow;
	[ObservableProperty]
	private IBrush _false = Brushes.WhiteSmoke;

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Null and non-boolean values also get the False brush.
		if (!Equals(value, true)) return False;
		return True;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Any brush other than the True brush maps back to false.
		return Equals(value, True);
	}
}
