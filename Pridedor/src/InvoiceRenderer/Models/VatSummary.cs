/*
 * Groups net and VAT amounts under one VAT rate; gross is computed, never stored.
 */
namespace InvoiceRenderer.Models;

public class VatSummary
{
    public required VatRate VatRate { get; init; }
    public required decimal Net { get; init; }
    public required decimal Vat { get; init; }
    public decimal Gross => Net + Vat;
}
