/*
 * Stages of sending an invoice and checking its status, plus a progress record with an optional
 * submission, KSeF number and message.
 */
namespace KSeFLibrary.Core.Invoices.Models
{
    public enum InvoiceSendStatus
    {
        Sending,
        Sent,
        PendingStatus,
        Accepted,
        Rejected,
        SendingFailed,
        PendingStatusFailed
    }
    public sealed record InvoiceSendProgress(
    InvoiceSendStatus Status,
    InvoiceSubmission? Submission = null,
    string? KsefNumber = null,
    string? Message = null
);
}
