/*
 * Kinds of VAT rate; Nieznana covers a missing or unrecognised P_12.
 */
namespace InvoiceRenderer.Models;

public enum VatRateType
{
    Numeric,
    Zwolniona,
    NiePodlega,
    Odwrotne,
    Nieznana
}
