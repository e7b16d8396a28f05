/*
 * Seller name and NIP, shown as two lines, with the name cut at 32 characters.
 */
namespace Pridedor.Models
{
    public record SellerOption(string Name, string Nip)
    {
        public string DisplayText => Name.Length > 32 ? Name[..32] + "...\n" + Nip : Name + "\n" + Nip;
    }
}
