/*
 * Computes one invoice line's unit prices and its net, VAT and gross totals from a quantity and a
 * unit price that is either net or gross. Totals are rounded to 2 decimals and derived unit prices
 * to 6, both with midpoints away from zero. In both directions the third total is the difference
 * of the other two, so net plus VAT equals gross exactly.
 */
using Pridedor.Rendering.Models.InvoiceModel;
namespace Pridedor.Invoices;


public sealed class InvoiceCalculator
{
    private const int MoneyScale = 2;
    private const int UnitPriceScale = 6;

    /// <summary>
    /// Any PriceBase other than Net or Gross throws.
    /// </summary>
    public InvoiceLineAmounts Calculate(InvoiceLine line)
    {
        ArgumentNullException.ThrowIfNull(line);

        // Only Numeric rates add VAT; every other rate type, and a Numeric rate with no value, is
        // treated as 0%.
        var vatFactor = line.VatRate.Type == VatRateType.Numeric
            ? (line.VatRate.Rate ?? 0m) / 100m
            : 0m;

        return line.PriceBase switch
        {
            PriceCalculation.Net => CalculateFromNet(line, vatFactor),
            PriceCalculation.Gross => CalculateFromGross(line, vatFactor),
            _ => throw new ArgumentOutOfRangeException(nameof(line.PriceBase), line.PriceBase, "Unsupported price calculation method."),
        };
    }

    /// <summary>
    /// Example with quantity 3, unit net 10.00 and 23% VAT: unit gross 12.30, net 30.00, VAT 6.90,
    /// gross 36.90. The given unit net is returned unrounded.
    /// </summary>
    private static InvoiceLineAmounts CalculateFromNet(InvoiceLine line, decimal vatFactor)
    {
        var unitPriceNet = line.UnitPrice;
        var unitPriceGross = RoundUnitPrice(unitPriceNet * (1m + vatFactor));

        var totalNet = RoundMoney(line.Quantity * unitPriceNet);
        var vatAmount = RoundMoney(totalNet * vatFactor);
        var totalGross = totalNet + vatAmount;

        return new InvoiceLineAmounts(
            UnitNetPrice: unitPriceNet,
            UnitGrossPrice: unitPriceGross,
            NetValue: totalNet,
            VatValue: vatAmount,
            GrossValue: totalGross);
    }

    /// <summary>
    /// Example with quantity 1, unit gross 123.00 and 23% VAT: unit net 100.000000, gross 123.00,
    /// VAT 123 × 0.23 / 1.23 = 23.00, net 100.00. VAT is taken out of the gross total, not out of
    /// the unit price.
    /// </summary>
    private static InvoiceLineAmounts CalculateFromGross(InvoiceLine line, decimal vatFactor)
    {
        var unitPriceGross = line.UnitPrice;
        var unitPriceNet = vatFactor == 0m
            ? unitPriceGross
            : RoundUnitPrice(unitPriceGross / (1m + vatFactor));

        var totalGross = RoundMoney(line.Quantity * unitPriceGross);
        var vatAmount = vatFactor == 0m
            ? 0m
            : RoundMoney(totalGross * vatFactor / (1m + vatFactor));
        var totalNet = totalGross - vatAmount;

        return new InvoiceLineAmounts(
            UnitNetPrice: unitPriceNet,
            UnitGrossPrice: unitPriceGross,
            NetValue: totalNet,
            VatValue: vatAmount,
            GrossValue: totalGross);
    }

    /// <summary>
    /// Away from zero means 2.345 becomes 2.35, where the default banker's rounding would give
    /// 2.34.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => Math.Round(value, MoneyScale, MidpointRounding.AwayFromZero);

    private static decimal RoundUnitPrice(decimal value)
        => Math.Round(value, UnitPriceScale, MidpointRounding.AwayFromZero);
}
