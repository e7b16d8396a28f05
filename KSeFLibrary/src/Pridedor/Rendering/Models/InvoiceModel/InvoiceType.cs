/*
 * Declares two invoice kinds, Standard and Correction; Standard is the default zero value of the
 * enum.
 */
namespace Pridedor.Rendering.Models.InvoiceModel;

public enum InvoiceType
{
    Standard,
    Correction
}
