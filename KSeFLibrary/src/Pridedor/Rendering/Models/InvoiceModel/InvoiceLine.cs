/*
 * Describes one invoice line and writes it as a FaWiersz element. Build passes the whole line to a
 * shared calculator, then writes the unit net price and net value from its result next to the
 * line's own fields.
 */
using Pridedor.Invoices;
using System.Globalization;
using System.Xml.Linq;

namespace Pridedor.Rendering.Models.InvoiceModel
{
    public sealed record InvoiceLineAmounts(
        decimal UnitNetPrice,
        decimal UnitGrossPrice,
        decimal NetValue,
        decimal VatValue,
        decimal GrossValue
    );

    public class InvoiceLine
    {
        /// <summary>
        /// Static, so one calculator instance is shared by all InvoiceLine objects.
        /// </summary>
        private static readonly InvoiceCalculator Calculator = new();

        public required int LineNumber { get; init; } // kolejnosc na fakturze
        public required string Name { get; init; } //nazwa produktu/uslugi 
        public required string Unit { get; init; } //jednostka miary
        public required decimal Quantity { get; init; } //ilosc 
        public string gtuCode { get; init; } = string.Empty;
        public required PriceCalculation PriceBase { get; init; }//podstawa ceny: netto albo brutto
        public required decimal UnitPrice { get; init; }//cena brutto tyllko albo netto
        public required VatRate VatRate { get; init; }
        public bool IsPreviousState { get; init; }

        /// <summary>
        /// A non-null exchangeRate is written on the line as KursWaluty with up to six decimals,
        /// e.g. 4.3215 stays '4.3215'. A null gives a null child, which XElement ignores.
        /// </summary>
        public XElement Build(decimal? exchangeRate)
        {
            var lineAmounts = Calculator.Calculate(this);

            // Quantity keeps up to six decimals without trailing zeros, so 2.500 becomes '2.5'.
            // The unit net price always shows at least two decimals: 12.5 becomes '12.50' and
            // 1.2345 stays '1.2345'. Invariant culture keeps '.' as the separator.
            return new XElement(Fa3XmlWriter.Tns + "FaWiersz",
                Fa3XmlWriter.El("NrWierszaFa", LineNumber),

                Fa3XmlWriter.El("P_7", Name),
                Fa3XmlWriter.El("P_8A", Unit),
                Fa3XmlWriter.El("P_8B", Quantity.ToString("0.######", CultureInfo.InvariantCulture)),
                Fa3XmlWriter.El("P_9A", lineAmounts.UnitNetPrice.ToString("0.00######", CultureInfo.InvariantCulture)),
                Fa3XmlWriter.El("P_11", Fa3XmlWriter.Money(lineAmounts.NetValue)),
                Fa3XmlWriter.El("P_12", VatRate.ToString()),
                Fa3XmlWriter.OptionalEl("GTU", gtuCode),
                exchangeRate is { } v ? Fa3XmlWriter.El("KursWaluty", v.ToString("0.######", CultureInfo.InvariantCulture)) : null
            );
        }
    }
}
