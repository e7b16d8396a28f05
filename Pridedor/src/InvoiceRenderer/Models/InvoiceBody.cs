/*
 * Holds an invoice's currency, kind, dates, number and totals. It also holds the payment and
 * correction details, which stay null when absent, and the line and VAT-summary lists.
 */
namespace InvoiceRenderer.Models;

public class InvoiceBody
{
    public required string Currency { get; init; }

    public required InvoiceType Type { get; init; }

    public required DateTime IssueDate { get; init; }
    public required string Number { get; init; }

    public required DateTime SaleDate { get; init; }

    /// <summary>Opcjonalny początek okresu usług (FA(3) OkresFa\<P_6_Od\>).</summary>
    public DateTime? SalePeriodStart { get; init; }

    /// <summary>Opcjonalny koniec okresu usług (FA(3) OkresFa\<P_6_Do\>).</summary>
    public DateTime? SalePeriodEnd { get; init; }
   

    public required decimal TotalNet { get; init; }
    public required decimal TotalVat { get; init; }
    public required decimal TotalGross { get; init; }

    public PaymentInfo? Payment { get; set; }

    public CorrectionInfo? Correction { get; set; }

    /// <summary>
    /// Lines and VatSummaries have no setter, so the parser fills them with Add after construction.
    /// The summaries are derived from the finished lines.
    /// </summary>
    public List<InvoiceLine> Lines { get; } = new();
    public List<VatSummary> VatSummaries { get; } = new();
}
