/*
 * Marks an invoice as a correction; the parser uses Standard otherwise.
 */
namespace InvoiceRenderer.Models;

public enum InvoiceType
{
    Standard,
    Correction
}
