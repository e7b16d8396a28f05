/*
 * Holds the editable inputs of an outgoing invoice: dates, order reference, parties, payment,
 * currency, lines and pricing flags. The defaults give a non-null buyer and payment, an empty line
 * list, PLN currency and a "Brak" receiver role. Receiver, order date, payment-term days and
 * exchange-rate date stay optional.
 */
using InvoiceModel = Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Models;

public class SentInvoiceDraft
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime? OrderDate { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime SaleDate { get; set; }
    public InvoiceModel.Party Buyer { get; set; } = new();
    public InvoiceModel.Party? Receiver { get; set; }
    public InvoiceModel.PaymentInfo Payment { get; set; } = new();
    public string Currency { get; set; } = "PLN";
    public List<InvoiceModel.InvoiceLine> Lines { get; set; } = new();
    public string ReceiverRole { get; set; } = "Brak";
    public KSeFLibrary.Core.Invoices.Models.InvoiceModel.PaymentTermKind PaymentTermKind { get; set; }
    public int? PaymentTermDays { get; set; }
    public bool IsSplitPayment { get; set; }
    public bool UseGrossPrices { get; set; }
    public DateTime? ExchangeRateDate { get; set; }
}
