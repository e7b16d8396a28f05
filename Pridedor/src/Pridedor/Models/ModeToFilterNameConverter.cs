/*
 * One-way converter giving the Polish counterparty label for a ModeType: buyer for Sale, seller
 * for Purchase, unknown otherwise; any other input yields an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Pridedor.Models;

public class ModeToFilterNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ModeType mode)
        {
            return mode switch
            {
                ModeType.Sale => "Kupujący",
                ModeType.Purchase => "Sprzedawca",
                _ => "Nieznany",
            };
        }
        return string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Converting back is unsupported and throws.
        throw new NotImplementedException();
    }
}
