namespace KSeFLibrary.Core.Invoices.Models.InvoiceModel;

/// <summary>
/// CustomDate is the default value, since members are numbered from zero in order.
/// </summary>
public enum PaymentTermKind
{
    CustomDate,
    DaysAfterIssue,
    Today
}
