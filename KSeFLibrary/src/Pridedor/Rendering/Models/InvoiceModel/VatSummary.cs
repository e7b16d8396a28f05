/*
 * Holds net and VAT totals for one VAT rate; gross is derived, e.g. 100 + 23 = 123.
 */
namespace Pridedor.Rendering.Models.InvoiceModel
{
    public class VatSummary
    {
        public required VatRate VatRate { get; init; }
        public required decimal Net { get; init; }
        public required decimal Vat { get; init; }
        public decimal Gross => Net + Vat;
    }
}
