/*
 * Represents a VAT rate as a type plus an optional percentage. It maps the rate to the text
 * written on invoice lines and to a summary slot key. GetVatSlot wraps FindVatSlot and throws when
 * no slot fits, and GetVatSlotLabel turns a slot key back into display text.
 */
namespace Pridedor.Rendering.Models.InvoiceModel
{
    public sealed class VatRate
    {
        public VatRateType Type { get; init; }
        public int? Rate { get; init; }

        /// <summary>
        /// Rate is used only for Numeric, where a null Rate gives an empty string; an enum value
        /// not listed throws.
        /// </summary>
        public override string ToString() => Type switch
        {
            VatRateType.Numeric => $"{Rate}",
            VatRateType.ZeroKr => "0 KR",
            VatRateType.ZeroWdt => "0 WDT",
            VatRateType.ZeroEx => "0 EX",
            VatRateType.Zwolniona => "zw",
            VatRateType.Odwrotne => "oo",
            VatRateType.NiePodlega => "np I",
            VatRateType.NiePodlegaI => "np I",
            VatRateType.NiePodlegaII => "np II",
            _ => throw new InvalidOperationException("Nieznana stawka VAT.")
        };

        public string GetVatSlot()
        {
            return FindVatSlot() ?? throw new InvalidOperationException(Type == VatRateType.Numeric
                ? $"Nieobsługiwana stawka VAT: {Rate}%."
                : "Nieznana stawka VAT.");
        }

        /// <summary>
        /// Two percentages share each of the first two slots, so 22 and 23 both give '1'. A Numeric
        /// rate such as 0 or 12 gives null, which GetVatSlot turns into an exception.
        /// </summary>
        public string? FindVatSlot() => Type switch
        {
            VatRateType.Numeric => Rate switch
            {
                23 or 22 => "1",
                8 or 7 => "2",
                5 => "3",
                _ => null
            },
            VatRateType.ZeroKr => "6_1",
            VatRateType.ZeroWdt => "6_2",
            VatRateType.ZeroEx => "6_3",
            VatRateType.Zwolniona => "7",
            VatRateType.NiePodlega or VatRateType.NiePodlegaI => "8",
            VatRateType.NiePodlegaII => "9",
            VatRateType.Odwrotne => "10",
            _ => null
        };

        /// <summary>
        /// Unknown keys come back unchanged. Slot '1' always labels as '23', even when the line's
        /// rate was 22.
        /// </summary>
        public static string GetVatSlotLabel(string slot) => slot switch
        {
            "1" => "23",
            "2" => "8",
            "3" => "5",
            "6_1" => "0 KR",
            "6_2" => "0 WDT",
            "6_3" => "0 EX",
            "7" => "zw",
            "8" => "np I",
            "9" => "np II",
            "10" => "oo",
            _ => slot
        };
    }
}
