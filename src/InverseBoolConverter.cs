using System.Globalization;
using Avalonia.Data.Converters;

namespace LCleanerGUI;

/// <summary>true ↔ false, for IsEnabled bound to a busy flag.</summary>
public class InverseBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
