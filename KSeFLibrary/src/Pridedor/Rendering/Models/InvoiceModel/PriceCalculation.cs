/*
 * Declares two price calculation options, Net and Gross; Net is the enum's default zero value.
 */
namespace Pridedor.Rendering.Models.InvoiceModel;

public enum PriceCalculation
{
    Net,
    Gross
}
