/*
 * Holds bank account details, passed with the seller to the payment section, as four settable
 * strings that each start as an empty string.
 */
namespace Pridedor.Rendering.Models.InvoiceModel
{
    public class BankAccountInfo
    {
        public string BankName { get; set; } = string.Empty;

        public string AccountNumber { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Swift { get; set; } = string.Empty;
    }
}
