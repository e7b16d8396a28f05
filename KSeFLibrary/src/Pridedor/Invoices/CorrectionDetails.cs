/*
 * Holds a correction's number, issue date and reason as one immutable value.
 */
namespace Pridedor.Invoices;

public sealed record CorrectionDetails(string Number, DateTime IssueDate, string Reason);
