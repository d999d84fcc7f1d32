using System.Globalization;
using Avalonia.Data.Converters;

namespace Agent.Views;

/// <summary>
/// Shows a value with its first letter in upper case, e.g. "system" as "System".
/// </summary>
public sealed class CapitalizeConverter : IValueConverter
{
    public static readonly CapitalizeConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString() ?? string.Empty;
        return text.Length == 0 ? text : char.ToUpper(text[0], culture) + text[1..];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value?.ToString()?.ToLowerInvariant();
    }
}
