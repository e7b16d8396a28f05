/*
 * Result of sending an invoice: success carries the session reference, KSeF number and hash, while
 * failure carries a status code and message.
 */
using KSeF.Client.Core.Models;
using System.Linq;

namespace KSeFLibrary.Core
{
    public record InvoiceResultStatus(
    bool IsSuccess,
    string? SessionReferenceNumber,
    string? KsefInvoiceNumber,
    string? InvoiceHash,
    int? statusCode,
    string? message
)
    {
        public static InvoiceResultStatus Success(string sessionReferenceNumber, string ksefInvoiceNumber, string invoiceHash, object status)
            => new(true, sessionReferenceNumber, ksefInvoiceNumber, invoiceHash, null, null);

        public static InvoiceResultStatus Failure(int statusCode, string message = "")
            => new(false,null,null,null, statusCode,message);

        public static InvoiceResultStatus Failure(InvoiceStatusInfo status)
        {
            // When there are details, they are joined with "; ", so "A" and "B" give "A; B".
            // Otherwise Description is used as the message.
            var statusDescription = status.Details != null && status.Details.Count > 0
        ? string.Join("; ", status.Details) ?? ""
        : status.Description;
            return Failure(status.Code, statusDescription);
        }


    }
}
