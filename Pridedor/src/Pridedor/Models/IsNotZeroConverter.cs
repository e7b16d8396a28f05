/*
 * Decides for an Avalonia binding whether a value is a nonzero integer, using one shared instance;
 * null or unconvertible input gives false, and converting back is not supported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Pridedor.Models;

public sealed class IsNotZeroConverter : IValueConverter
{
    public static readonly IsNotZeroConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return false;

        try
        {
            // Fractions are rounded first, so 0.4 becomes 0 and gives false.
            var number = System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return number != 0;
        }
        catch
        {
            return false;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
