/*
 * Reads an FA-schema XML invoice into a flat summary and keeps the raw bytes. Elements are matched
 * by local name only, so namespaces don't matter. Missing elements give empty strings or zero
 * rather than exceptions. Header values come from Fa and the two party blocks. Net and VAT are
 * summed over Fa's fields, while gross is read as written.
 */
using System.Xml.Linq;

namespace Pridedor.Models;

/// <summary>Faktura wgrana z pliku XML (na podstawie schematu FA).</summary>
public class UploadedInvoice
{
    public byte[] Content { get; init; } = [];
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateTime IssueDate { get; init; }
    public string Currency { get; init; } = "PLN";
    public string SellerNip { get; init; } = string.Empty;
    public string SellerName { get; init; } = string.Empty;
    public string BuyerIdentifier { get; init; } = string.Empty;
    public string BuyerName { get; init; } = string.Empty;
    public decimal NetAmount { get; init; }
    public decimal VatAmount { get; init; }
    public decimal GrossAmount { get; init; }

    /// <summary>Czyta dane faktury z pliku XML.</summary>
    public static UploadedInvoice FromXml(byte[] content, string fallbackNumber)
    {
        using var stream = new MemoryStream(content, writable: false);
        // Malformed XML throws from Load and is not caught here.
        var doc = XDocument.Load(stream);
        var root = doc.Root ?? throw new InvalidDataException("Plik XML jest pusty.");

        // A null parent passes through Child, so a missing Podmiot1 leaves every seller field
        // empty.
        var invoice = Child(root, "Fa");
        var sellerIdentification = Child(Child(root, "Podmiot1"), "DaneIdentyfikacyjne");
        var buyerIdentification = Child(Child(root, "Podmiot2"), "DaneIdentyfikacyjne");
        // Only the direct children of Fa; if there is no Fa, the list is empty and net and VAT
        // become 0.
        var lines = invoice?.Elements().ToList() ?? [];

        var number = Value(invoice, "P_2");
        // An unparseable P_1 gives today's date. VAT skips names ending in W, so P_14_1 counts but
        // P_14_1W doesn't. Gross comes from P_15 and may differ from net plus VAT.
        return new UploadedInvoice
        {
            Content = content,
            InvoiceNumber = string.IsNullOrWhiteSpace(number) ? fallbackNumber : number,
            IssueDate = DateTime.TryParse(Value(invoice, "P_1"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var issueDate) ? issueDate : DateTime.Today,
            Currency = Value(invoice, "KodWaluty") is { Length: > 0 } cur ? cur : "PLN",
            SellerNip = Value(sellerIdentification, "NIP"),
            SellerName = Value(sellerIdentification, "Nazwa"),
            BuyerIdentifier = ReadBuyerIdentifier(buyerIdentification),
            BuyerName = Value(buyerIdentification, "Nazwa"),
            NetAmount = Sum(lines, name => name.StartsWith("P_13_")),
            VatAmount = Sum(lines, name => name.StartsWith("P_14_") && !name.EndsWith('W')),
            GrossAmount = ParseDecimal(Value(invoice, "P_15"))
        };
    }

    /// <summary>
    /// Tried in order: NIP, then KodUE plus NrVatUE (for example "DE" and "123" give "DE123"), then
    /// NrID, then empty.
    /// </summary>
    private static string ReadBuyerIdentifier(XElement? buyer)
    {
        var nip = Value(buyer, "NIP");
        if (nip.Length > 0) return nip;
        var euNumber = Value(buyer, "NrVatUE");
        if (euNumber.Length > 0) return Value(buyer, "KodUE") + euNumber;
        return Value(buyer, "NrID");
    }

    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// Takes the trimmed text of the first matching child only.
    /// </summary>
    private static string Value(XElement? parent, string localName) =>
        Child(parent, localName)?.Value.Trim() ?? string.Empty;

    private static decimal Sum(IEnumerable<XElement> fields, Func<string, bool> predicate) =>
        fields.Where(e => predicate(e.Name.LocalName)).Sum(e => ParseDecimal(e.Value));

    /// <summary>
    /// Uses invariant culture, so "1,234.50" gives 1234.50; text that cannot be parsed counts as 0.
    /// </summary>
    private static decimal ParseDecimal(string value) =>
        decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
}
