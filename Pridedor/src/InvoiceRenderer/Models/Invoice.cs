/*
 * Groups the parsed header, seller, buyer and body into one invoice. CorrectionInfo holds the
 * corrected invoice's date and numbers, and each is null when missing.
 */
namespace InvoiceRenderer.Models;

public class Invoice
{
    public required Header Header { get; init; }
    public required Party Seller { get; init; }
    public required Party Buyer { get; init; }
    public required InvoiceBody Body { get; init; }
}

public class CorrectionInfo
{
    public DateTime? CorrectedInvoiceDate { get; init; }
    public string? CorrectedInvoiceNumber { get; init; }
    public string? CorrectedKsefNumber { get; init; }
}
