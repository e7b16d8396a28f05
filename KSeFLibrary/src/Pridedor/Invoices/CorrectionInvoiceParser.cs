/*
 * Turns a KSeF invoice XML string into a CorrectionInvoice. It throws InvalidDataException when
 * the XML is malformed, lacks Fa or Podmiot2, or is not of kind VAT or UPR. Parse first picks one
 * gross or net price base for the whole invoice, then passes each FaWiersz row with that base to
 * ParseLine, and builds the buyer with ParseBuyer. All lookups match elements by local name only,
 * so XML namespaces are ignored.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Pridedor.Rendering.Models;
using InvoiceLine = Pridedor.Rendering.Models.InvoiceModel.InvoiceLine;
using Party = Pridedor.Rendering.Models.InvoiceModel.Party;
using PriceCalculation = Pridedor.Rendering.Models.InvoiceModel.PriceCalculation;
using VatRate = Pridedor.Rendering.Models.InvoiceModel.VatRate;
using VatRateType = Pridedor.Rendering.Models.InvoiceModel.VatRateType;

namespace Pridedor.Invoices;

/// <summary>
/// Odczyt korygowanej faktury (rodzaju VAT lub UPR) z dokumentu XML KSeF.
/// Każda pozycja zachowuje ilość (P_8B) z ceną jednostkową (P_9A/P_9B) oraz zapisaną
/// wartość (P_11/P_11A). Gdy ceny brak, jest wyliczana z wartości i ilości.
/// </summary>
public static class CorrectionInvoiceParser
{
    public static CorrectionInvoice Parse(string xml, string ksefNumber)
    {
        XDocument document;
        // Malformed XML is rethrown as InvalidDataException, so callers handle one exception type
        // for bad files.
        try
        {
            document = XDocument.Parse(xml);
        }
        catch (XmlException)
        {
            throw new InvalidDataException("Nie udało się odczytać pliku XML faktury.");
        }

        var root = document.Root ?? throw new InvalidDataException("Plik XML faktury jest pusty.");
        var invoice = Child(root, "Fa") ?? throw new InvalidDataException("Faktura nie zawiera danych (brak elementu Fa).");
        var buyerElement = Child(root, "Podmiot2") ?? throw new InvalidDataException("Faktura nie zawiera danych nabywcy.");

        var invoiceType = Value(invoice, "RodzajFaktury");
        if (invoiceType is not ("VAT" or "UPR"))
            throw new InvalidDataException($"Korekta faktury rodzaju {invoiceType} nie jest jeszcze obsługiwana.");

        var rows = Children(invoice, "FaWiersz").ToList();
        // Gross is chosen only when there is at least one row and every row lacks P_11 but has
        // P_11A or P_9B. A single row with P_11 makes all lines net, and an invoice with no rows
        // is net.
        var priceBase = rows.Count > 0 && rows.All(row => Child(row, "P_11") == null && (Child(row, "P_11A") != null || Child(row, "P_9B") != null))
            ? PriceCalculation.Gross : PriceCalculation.Net;

        var lines = new List<InvoiceLine>();
        var values = new List<decimal>();
        foreach (var row in rows)
        {
            // Line numbers are assigned from 1 in document order, not read from the XML.
            var (line, value) = ParseLine(row, lines.Count + 1, priceBase);
            lines.Add(line);
            values.Add(value);
        }

        // VAT slots are collected only if every line maps to one. With no lines, or any unmapped
        // line, rowSlots stays null and the totals below are not filtered by row slots.
        var rowSlots = lines.Count > 0 && lines.All(line => line.VatRate.FindVatSlot() != null)
            ? lines.Select(line => line.VatRate.FindVatSlot()!).ToHashSet()
            : null;

        // A missing or unparseable P_1 falls back to today, and an empty KodWaluty falls back to
        // PLN. Missing amounts become 0. A VAT slot is kept only when its P_13_ element exists
        // and, if rowSlots was built, some line uses it.
        return new CorrectionInvoice
        {
            Document = document,
            InvoiceNumber = Value(invoice, "P_2"),
            KsefNumber = ksefNumber,
            IssueDate = DateTime.TryParse(Value(invoice, "P_1"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var issueDate) ? issueDate : DateTime.Today,
            Currency = Value(invoice, "KodWaluty") is {Length: > 0} currency ? currency : "PLN",
            PriceBase = priceBase,
            Buyer = ParseBuyer(buyerElement),
            Lines = lines,
            LineValues = values,
            VatTotals = CorrectionInvoice.VatSlotOrder
                .Where(slot => Child(invoice, $"P_13_{slot}") != null)
                .Where(slot => rowSlots == null || rowSlots.Contains(slot))
                .Select(slot => new CorrectionVatTotal(slot, CorrectionInvoice.GetSlotLabel(slot, lines), Decimal(invoice, $"P_13_{slot}") ?? 0, Decimal(invoice, $"P_14_{slot}") ?? 0)).ToList(),
            TotalGross = Decimal(invoice, "P_15") ?? 0
        };
    }

    private static (InvoiceLine Line, decimal Value) ParseLine(XElement row, int number, PriceCalculation priceBase)
    {
        var vatCode = Value(row, "P_12");
        var vat = ParseVatRate(vatCode) ?? throw new InvalidDataException($"Pozycja {number} ma nieobsługiwaną stawkę VAT: {vatCode}.");

        var gross = priceBase == PriceCalculation.Gross;
        // A missing or non-numeric P_8B counts as quantity 1.
        var quantity = Decimal(row, "P_8B") ?? 1m;
        var recordedValue = Decimal(row, gross ? "P_11A" : "P_11");
        // Without an explicit price, it is derived from the recorded value. For example, a value
        // of 100 with quantity 3 gives 33.33333333. A zero quantity or no value gives 0.
        var price = Decimal(row, gross ? "P_9B" : "P_9A")
            ?? (recordedValue is { } value && quantity != 0 ? Math.Round(value / quantity, 8) : 0);

        var line = new InvoiceLine
        {
            LineNumber = number,
            Name = Value(row, "P_7"),
            Unit = Value(row, "P_8A"),
            gtuCode = Value(row, "GTU"),
            Quantity = quantity,
            PriceBase = priceBase,
            UnitPrice = price,
            VatRate = vat
        };
        // When the row records no value, CorrectionInvoice.BaseValue computes it from the built
        // line.
        return (line, recordedValue ?? CorrectionInvoice.BaseValue(line));
    }

    private static Party ParseBuyer(XElement buyer)
    {
        var id = Child(buyer, "DaneIdentyfikacyjne");
        var address = Child(buyer, "Adres");
        var contact = Child(buyer, "DaneKontaktowe");
        // Prefers the address country, then KodUE, then KodKraju from the identification data, and
        // defaults to PL.
        var countryCode = Value(address, "KodKraju") is {Length: > 0} addressCountry ? addressCountry
            : Value(id, "KodUE") is {Length: > 0} euCountry ? euCountry
            : Value(id, "KodKraju") is {Length: > 0} country ? country : "PL";
        // Prefers NIP, then NrVatUE, then NrID, so the identifier may end up empty.
        var identifier = Value(id, "NIP") is {Length: > 0} nip ? nip
            : Value(id, "NrVatUE") is {Length: > 0} vat ? vat : Value(id, "NrID");

        return new Party
        {
            NIP = identifier,
            Name = Value(id, "Nazwa"),
            CountryCode = countryCode,
            AddressLine = Value(address, "AdresL1"),
            Email = Value(contact, "Email"),
            Phone = Value(contact, "Telefon")
        };
    }

    /// <summary>
    /// Unlisted codes, including an empty P_12, return null, and ParseLine then reports the line
    /// number.
    /// </summary>
    private static VatRate? ParseVatRate(string code) => code switch
    {
        "23" or "22" or "8" or "7" or "5" or "4" or "3" => new() { Type = VatRateType.Numeric, Rate = int.Parse(code, CultureInfo.InvariantCulture) },
        "0 KR" => new() { Type = VatRateType.ZeroKr },
        "0 WDT" => new() { Type = VatRateType.ZeroWdt },
        "0 EX" => new() { Type = VatRateType.ZeroEx },
        "zw" => new() { Type = VatRateType.Zwolniona },
        "oo" => new() { Type = VatRateType.Odwrotne },
        "np I" => new() { Type = VatRateType.NiePodlegaI },
        "np II" => new() { Type = VatRateType.NiePodlegaII },
        _ => null
    };

    // Wyszukiwanie po nazwie lokalnej, niezależnie od przestrzeni nazw.
    internal static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    internal static IEnumerable<XElement> Children(XElement parent, string localName) =>
        parent.Elements().Where(e => e.Name.LocalName == localName);

    /// <summary>
    /// A missing element yields an empty string and content is trimmed, so callers test length
    /// rather than null.
    /// </summary>
    private static string Value(XElement? parent, string localName) =>
        Child(parent, localName)?.Value.Trim() ?? string.Empty;

    /// <summary>
    /// Uses the invariant culture, so a dot is the decimal separator and comma group separators are
    /// accepted. Empty or invalid text gives null.
    /// </summary>
    internal static decimal? Decimal(XElement parent, string localName) =>
        decimal.TryParse(Value(parent, localName), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value : null;
}
