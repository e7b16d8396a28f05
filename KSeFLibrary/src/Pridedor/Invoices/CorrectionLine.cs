/*
 * Pairs an invoice line with an optional, nullable source index.
 */
namespace Pridedor.Invoices
{
    public sealed record CorrectionLine(int? SourceIndex, Pridedor.Rendering.Models.InvoiceModel.InvoiceLine Line);
}
