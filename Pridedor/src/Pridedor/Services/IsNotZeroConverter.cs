/*
 * One-way converter returning true only for a nonzero decimal, double or int; every other input,
 * including null or a long, returns false.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Pridedor.Services;

public class IsNotZeroConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is decimal d) return d != 0m;
        if (value is double db) return db != 0d;
        if (value is int i) return i != 0;
        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
