using Avalonia.Data.Converters;
using Avalonia.Layout;
using System;
using System.Globalization;

namespace SatellaviewPlusX5.Converters;

public class BoolToOrientationConverter : IValueConverter
{
	// An open pane lays the buttons side by side; a closed (compact) pane stacks them.
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		return value is true ? Orientation.Horizontal : Orientation.Vertical;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
