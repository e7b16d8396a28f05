/*
 * How a payment due date is chosen: a picked date, a day offset, or today.
 */
namespace KSeFLibrary.Core.Invoices.Models.InvoiceModel
{
    public enum PaymentTermKind
    {
        CustomDate,
        DaysAfterIssue,
        Today,
    }
}
