/*
 * One-way Avalonia converters that turn warehouse pricing values into short display labels for
 * bindings. WarehousePriceBaseConverter maps a PriceCalculation to a net or gross label, and
 * WarehouseVatRateConverter maps a whole WarehouseItem to its VAT rate text. Both return an empty
 * string for a value of any other type, and ConvertBack returns BindingOperations.DoNothing so
 * edits never reach the source.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using Pridedor.Models;
using Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Views;

public sealed class WarehousePriceBaseConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PriceCalculation p
            ? p switch
            {
                PriceCalculation.Net => "Netto",
                PriceCalculation.Gross => "Brutto",
                _ => string.Empty
            }
            : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}

public sealed class WarehouseVatRateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not WarehouseItem item) return string.Empty;
        // Numeric rates print up to two decimals in the binding's culture plus a percent sign,
        // e.g. 23 gives "23%" and 5.5 gives "5,5%" under Polish culture; a missing rate shows
        // "0%", and any unlisted type shows "?".
        return item.VatRateType switch
        {
            VatRateType.Numeric => $"{item.VatRate?.ToString("0.##", culture) ?? "0"}%",
            VatRateType.Zwolniona => "zw",
            VatRateType.Odwrotne => "oo",
            VatRateType.NiePodlega => "np I",
            VatRateType.NiePodlegaI => "np I",
            VatRateType.NiePodlegaII => "np II",
            VatRateType.ZeroKr => "0 KR",
            VatRateType.ZeroWdt => "0 WDT",
            VatRateType.ZeroEx => "0 EX",
            _ => "?"
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
}
