/*
 * Seller's party details and bank account, both defaulting to empty instances.
 */
using Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Models;

public record SellerProfile
{
    public Party primaryInfo { get; set; } = new Party();
    public BankAccountInfo BankAccount { get; set; } = new BankAccountInfo();
}
