using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalneLor.App.Views;

/// <summary>The opposite of a flag (enabled while not busy).</summary>
public sealed class Not : IValueConverter
{
    public static readonly Not Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
}

/// <summary>
/// Visible for a value worth showing: a non-empty text, a non-empty list, a true flag, any other
/// object; collapsed for null, empty or false. With a parameter, visible when the value's text equals it.
/// </summary>
public sealed class Shown : IValueConverter
{
    public static readonly Shown Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool show = parameter is string wanted ? string.Equals(value?.ToString(), wanted, StringComparison.Ordinal)
            : value switch { null => false, string s => s.Length > 0, bool b => b, ICollection c => c.Count > 0, _ => true };
        return show ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
