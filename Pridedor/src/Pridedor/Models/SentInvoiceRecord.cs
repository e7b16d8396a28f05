/*
 * Stores one submitted invoice as a LiteDB document keyed by Id, together with its session
 * reference, totals, state, the KSeF number once one is set, and the draft it was built from.
 * Submission recombines the session reference and Id on each read and is not stored.
 * ToInvoiceSummary maps the record onto the KSeF client's summary type, taking buyer and currency
 * from the draft.
 */
using KSeFLibrary.Core;
using LiteDB;

namespace Pridedor.Models;

public class SentInvoiceRecord
{
    /// <summary>
    /// BsonId makes Id the document key, so it must be unique across records; the same value also
    /// becomes part of Submission.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = string.Empty;
    public string SessionReferenceNumber { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public string SellerNip { get; set; } = string.Empty;
    public string SellerName { get; set; } = string.Empty;
    public decimal NetAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal GrossAmount { get; set; }
    public SentInvoiceState State { get; set; }
    public string? KsefNumber { get; set; }
    public string? Message { get; set; }
    public DateTime SubmittedAt { get; set; }
    public DateTime LastUpdated { get; set; }
    public SentInvoiceDraft Draft { get; set; } = new();

    /// <summary>
    /// Built anew from SessionReferenceNumber and Id on every access, and BsonIgnore keeps it out
    /// of the stored document, so it always reflects the current values of those two properties.
    /// </summary>
    [BsonIgnore]
    public InvoiceSubmission Submission => new(SessionReferenceNumber, Id);

    public KSeF.Client.Core.Models.Invoices.InvoiceSummary ToInvoiceSummary()
    {
        // SubmittedAt is treated as UTC whatever its stored Kind, then shown in local time; for
        // example, 10:00 stored becomes 12:00 on a UTC+2 machine. IssueDate keeps only the draft's
        // date part, and its offset follows that value's Kind. KsefNumber may still be null, and
        // the hash and storage dates are left unset.
        var invoicingDate = new DateTimeOffset(DateTime.SpecifyKind(SubmittedAt, DateTimeKind.Utc)).ToLocalTime();
        return new KSeF.Client.Core.Models.Invoices.InvoiceSummary
        {
            InvoiceNumber = InvoiceNumber,
            KsefNumber = KsefNumber,
            IssueDate = new DateTimeOffset(Draft.IssueDate.Date),
            InvoicingDate = invoicingDate,
            Seller = new KSeF.Client.Core.Models.Invoices.Seller { Name = SellerName, Nip = SellerNip },
            Buyer = new KSeF.Client.Core.Models.Invoices.Buyer
            {
                Name = Draft.Buyer.Name,
                Identifier = new KSeF.Client.Core.Models.Invoices.BuyerIdentifier
                {
                    Type = KSeF.Client.Core.Models.Invoices.BuyerIdentifierType.Nip,
                    Value = Draft.Buyer.NIP
                }
            },
            NetAmount = NetAmount,
            VatAmount = VatAmount,
            GrossAmount = GrossAmount,
            Currency = Draft.Currency
        };
    }
}
