/*
 * Holds a seller's or buyer's identity and contact data. It also holds payment terms, each null
 * when the parser finds nothing, and a VAT rate that pairs a kind with a percentage set only for
 * numeric rates.
 */
namespace InvoiceRenderer.Models;
public class Party
{
    public required string NIP { get; init; }
    public required string Name { get; init; }
    public required string CountryCode { get; init; }
    public required string AddressLine { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
}

public class PaymentInfo
{
    public bool? Paid { get; set; }
    public DateTime? PaymentDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Method { get; set; }
    public string? BankAccount { get; set; }
    public string? BankName { get; set; }
}

public sealed class VatRate
{
    public VatRateType Type { get; init; }

    /// <summary>
    /// Tylko dla Numeric (np. 23, 8, 5, 0).
    /// Dla zw / np / oo / nieznana = null.
    /// </summary>
    public decimal? Rate { get; init; }
    /// <summary>
    /// A numeric rate prints as the number with a percent sign, e.g. 23 gives 23%. Nieznana and any
    /// other kind print ?.
    /// </summary>
    public override string ToString() => Type switch
    {
        VatRateType.Numeric => $"{Rate}%",
        VatRateType.Zwolniona => "zwolnione od podatku",
        VatRateType.NiePodlega => "np",
        VatRateType.Odwrotne => "oo",
        _ => "?"
    };
}
