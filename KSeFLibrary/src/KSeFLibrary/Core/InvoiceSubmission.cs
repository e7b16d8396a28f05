namespace KSeFLibrary.Core
{
    /// <summary>
    /// Represents the result of submitting an invoice to the KSeF system, containing information about the session and
    /// invoice reference numbers.
    /// </summary>
    /// <remarks>Use this class to retrieve reference numbers assigned by KSeF after an invoice submission. 
    /// These values are required for tracking, confirming, or referencing the invoice in subsequent KSeF operations.</remarks>
    /// <param name="SessionReferenceNumber">The unique reference number identifying the KSeF session in which the invoice was submitted. This value can be
    /// used to track or retrieve session-specific information.</param>
    /// <param name="InvoiceReferenceNumber">The unique reference number assigned to the submitted invoice. This value can be used to identify, query, or
    /// manage the invoice within the KSeF system.</param>
    public record InvoiceSubmission(string SessionReferenceNumber, string InvoiceReferenceNumber);
}
