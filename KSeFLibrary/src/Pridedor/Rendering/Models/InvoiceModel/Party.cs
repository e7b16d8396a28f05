/*
 * Holds one party's identity and contact data and renders it as the seller (Podmiot1), the buyer
 * (Podmiot2) or another party (Podmiot3). The seller always gets its NIP reduced to digits. Buyer
 * and receiver go through BuildIdentification, which picks the identifier element from the tax id
 * and country code. Every variant appends the same address block and, when email or phone is
 * present, a contact block. The receiverRole string passed in decides the JST, GV and Rola codes.
 */
using Pridedor.Invoices;
using System.Xml.Linq;

namespace Pridedor.Rendering.Models.InvoiceModel
{
    public class Party
    {
        public string NIP { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string CountryCode { get; init; } = string.Empty;
        public string AddressLine { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;

        public XElement BuildSeller() => new(Fa3XmlWriter.Tns + "Podmiot1",
                new XElement(Fa3XmlWriter.Tns + "DaneIdentyfikacyjne",
                Fa3XmlWriter.El("NIP", Fa3XmlWriter.DigitsOnly(NIP)),
                Fa3XmlWriter.El("Nazwa", Name)),
            BuildAddress(), BuildContact()
        );
        /// <summary>
        /// receiverRole is compared exactly: 'JST' sets JST to 1 and 'GV' sets GV to 1. Any other
        /// value, null included, writes 2 for both.
        /// </summary>
        public XElement BuildBuyer(string receiverRole) => new(Fa3XmlWriter.Tns + "Podmiot2",
            BuildIdentification(), BuildAddress(), BuildContact(),
            Fa3XmlWriter.El("JST", receiverRole == "JST" ? 1 : 2), Fa3XmlWriter.El("GV", receiverRole == "GV" ? 1 : 2)
        );

        /// <summary>
        /// Rola is 8 for 'JST', 10 for 'GV' and 2 for anything else.
        /// </summary>
        public XElement BuildReceiver(string receiverRole) => new(Fa3XmlWriter.Tns + "Podmiot3", BuildIdentification(), BuildAddress(), BuildContact(),
            Fa3XmlWriter.El("Rola", receiverRole switch
            {
                "JST" => 8,
                "GV" => 10,
                _ => 2
            }));
        /// <summary>
        /// Checks run in order. A blank tax id gives BrakID whatever the country, a blank or PL
        /// country gives a digits-only NIP, and other countries go to the EU or non-EU branch.
        /// Nazwa is appended last in every case.
        /// </summary>
        private XElement BuildIdentification()
        {
            var identification = new XElement(Fa3XmlWriter.Tns + "DaneIdentyfikacyjne");
            var countryCode = CountryCode.Trim().ToUpperInvariant();
            var taxId = NIP.Trim();

            if (string.IsNullOrWhiteSpace(taxId))
            {
                identification.Add(Fa3XmlWriter.El("BrakID", 1));
            }
            else if (countryCode is "" or "PL")
            {
                identification.Add(Fa3XmlWriter.El("NIP", Fa3XmlWriter.DigitsOnly(taxId)));
            }
            else
            {
                // GR is swapped for EL before the EU lookup, and both are tried as prefixes. Tax
                // id 'GR 123' or 'EL123' with country GR therefore becomes '123', written under EL
                // if EuCountryCodes contains EL.
                var euCountryCode = countryCode == "GR" ? "EL" : countryCode;
                var normalizedTaxId = StripCountryPrefix(taxId, countryCode, euCountryCode);
                if (Fa3XmlWriter.EuCountryCodes.Contains(euCountryCode))
                {
                    identification.Add(
                        Fa3XmlWriter.El("KodUE", euCountryCode),
                        Fa3XmlWriter.El("NrVatUE", normalizedTaxId)
                    );
                }
                else
                {
                    identification.Add(
                        Fa3XmlWriter.El("KodKraju", countryCode),
                        Fa3XmlWriter.El("NrID", normalizedTaxId)
                    );
                }
            }

            identification.Add(Fa3XmlWriter.El("Nazwa", Name));

            return identification;
        }

        /// <summary>
        /// Drops every character that is not a letter or digit, then removes the first prefix that
        /// matches, ignoring case. For example, 'de 123-456' with prefix DE gives '123456'. Without
        /// a match the cleaned id is returned whole.
        /// </summary>
        private static string StripCountryPrefix(string id, params string[] prefixes)
        {
            var normalized = new string(id.Where(char.IsLetterOrDigit).ToArray());
            var prefix = prefixes.FirstOrDefault(p => normalized.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            return prefix == null ? normalized : normalized[prefix.Length..];
        }

        /// <summary>
        /// Returns null when both email and phone are blank; XElement ignores a null child, so the
        /// party then has no DaneKontaktowe.
        /// </summary>
        private XElement? BuildContact()
        {
            if (string.IsNullOrWhiteSpace(Email) && string.IsNullOrWhiteSpace(Phone))
            {
                return null;
            }

            return new XElement(Fa3XmlWriter.Tns + "DaneKontaktowe",
                Fa3XmlWriter.OptionalEl("Email", Email),
                Fa3XmlWriter.OptionalEl("Telefon", Phone)
            );
        }
        /// <summary>
        /// A blank country code defaults to PL here, matching BuildIdentification, which also
        /// treats a blank code as Polish.
        /// </summary>
        private XElement BuildAddress() => new(Fa3XmlWriter.Tns + "Adres",
                Fa3XmlWriter.El("KodKraju", string.IsNullOrWhiteSpace(CountryCode) ? "PL" : CountryCode.Trim().ToUpperInvariant()),
                Fa3XmlWriter.El("AdresL1", AddressLine)
            );
        /// <summary>
        /// Builds a one-line text of the name, address, country and the NIP as stored, without
        /// normalising it.
        /// </summary>
        public string toString()
        {
            return @$"{Name}, {AddressLine}, {CountryCode}, NIP: {NIP}";
        }
    }
}
