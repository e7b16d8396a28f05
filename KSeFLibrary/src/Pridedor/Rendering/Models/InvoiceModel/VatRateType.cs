/*
 * Lists ten VAT rate kinds; Numeric is the default zero value, and the other nine are named,
 * non-numeric cases.
 */
namespace Pridedor.Rendering.Models.InvoiceModel;

public enum VatRateType
{
    Numeric,
    Zwolniona,
    NiePodlega,
    Odwrotne,
    Nieznana,
    ZeroKr,
    ZeroWdt,
    ZeroEx,
    NiePodlegaI,
    NiePodlegaII
}
