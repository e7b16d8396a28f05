/*
 * Says whether a line's prices were given as net or gross.
 */
namespace InvoiceRenderer.Models;

public enum PriceCalculation
{
    Net,
    Gross
}
