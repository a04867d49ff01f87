using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SatellaviewPlusX5;

public class StringEqualsConverter : IValueConverter
{
	// Convert: compares the underlying string to the parameter. Returns true if match.
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Both sides go through ToString, so null equals null, and values such as enums compare by
		// their text.
		return (value?.ToString() == parameter?.ToString());
	}

	// ConvertBack: when a RadioButton becomes Checked, Avalonia calls ConvertBack.
	// We return the parameter (a string), and Avalonia will set the bound string to that value.
	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Only a true value writes back, so an unchecked RadioButton leaves the bound string
		// unchanged; a non-string parameter also yields UnsetValue.
		if (value is bool b && b)
			return parameter as string ?? Avalonia.AvaloniaProperty.UnsetValue;

		return Avalonia.AvaloniaProperty.UnsetValue;
	}
}
