/*
 * Converts a bound size into a uniform corner radius of half that size: a height of 30 gives 15,
 * and anything that isn't a positive double gives 0.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Melrivan;

/// <summary>Turns a size into a corner radius of half of it, so a border reads as a capsule.</summary>
public sealed class CapsuleRadius : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => new CornerRadius(value is double size && size > 0 ? size / 2 : 0);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
