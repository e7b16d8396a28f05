/*
 * Turns an Invoice model into an XML document in the Tns namespace and serializes it as UTF-8
 * without a byte order mark, either to a file or to bytes. It also accepts an existing XML file
 * after checking its extension, its existence and that it is well formed. Build assembles the root
 * from the header, seller, buyer, optional receiver and body builders. The static helpers format
 * values independently of the current culture.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using InvoiceRenderer.Models;
using Invoice = InvoiceRenderer.Models.Invoice;
namespace Pridedor.Invoices;
public static class Fa3XmlWriter
{
    public static readonly XNamespace Tns = "http://crd.gov.pl/wzor/2025/06/25/13775/";
    public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    public static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

    public static XDocument Build(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // A null Receiver gives null content, which XElement skips, so the receiver element is
        // simply absent; buyer and receiver both get ReceiverRole.
        var element = new XElement(Tns + "Faktura",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd),
            new XAttribute(XNamespace.Xmlns + "tns", Tns),
            invoice.Header.Build(),
            invoice.Seller.BuildSeller(),
            invoice.Buyer.BuildBuyer(invoice.ReceiverRole),
            invoice.Receiver?.BuildReceiver(invoice.ReceiverRole),
            invoice.BuildBody());
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), element);
    }
    public static void Save(Invoice invoice, string path)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false
        };

        // Build runs before the file is created, so an invoice that fails to build leaves the file
        // at the path as it was.
        var doc = Build(invoice);

        // File.Create overwrites any existing file at the path.
        using var fs = File.Create(path);
        using var xw = XmlWriter.Create(fs, settings);

        doc.Save(xw);
    }
    public static byte[] ToXmlBytes(Invoice invoice)
        => ToXmlBytes(Build(invoice));
    public static byte[] ToXmlBytes(XDocument document)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            OmitXmlDeclaration = false
        };

        using var ms = new MemoryStream();
        using var xw = XmlWriter.Create(ms, settings);

        document.Save(xw);
        // Flush is needed because the writer is disposed only when the method ends, after ToArray
        // has already read the stream.
        xw.Flush();

        return ms.ToArray();
    }
    /// <summary>
    /// Returns the file's bytes unchanged once the checks pass; only well-formedness is checked,
    /// not any schema.
    /// </summary>
    public static byte[] ToXmlBytes(string xmlFilePath)
    {
        if (string.IsNullOrWhiteSpace(xmlFilePath))
            throw new ArgumentException("Ścieżka pliku jest wymagana.", nameof(xmlFilePath));

        if (!string.Equals(
                Path.GetExtension(xmlFilePath),
                ".xml",
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Plik musi mieć rozszerzenie .xml.", nameof(xmlFilePath));

        if (!File.Exists(xmlFilePath))
            throw new FileNotFoundException("Plik nie istnieje.", xmlFilePath);

        var bytes = File.ReadAllBytes(xmlFilePath);

        EnsureWellFormedXml(bytes, xmlFilePath);

        return bytes;
    }
    /// <summary>
    /// Reading every node to the end is what exposes malformed XML. DTDs are prohibited, so a
    /// document with a DOCTYPE also fails and is reported as invalid XML.
    /// </summary>
    private static void EnsureWellFormedXml(byte[] bytes, string source)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        try
        {
            using var ms = new MemoryStream(bytes, writable: false);
            using var r = XmlReader.Create(ms, settings);

            while (r.Read()) { }
        }
        catch (XmlException)
        {
            throw new InvalidDataException($"Podano nie poprawny plik XML");
        }
    }

    /// <summary>
    /// Four-digit year, two-digit month and two-digit day, regardless of the current culture.
    /// </summary>
    public static string Date(DateTime date)
        => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// For example "123-45 67" gives "1234567"; char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    public static string DigitsOnly(string value)
        => new string(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Always two decimals with a dot and no grouping, for example 1234.5 gives "1234.50".
    /// </summary>
    public static string Money(decimal value)
        => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Lookup ignores case, so "de" matches "DE".
    /// </summary>
    public static readonly HashSet<string> EuCountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "EL", "ES", "FI",
        "FR", "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PT",
        "RO", "SE", "SI", "SK", "XI",
    };

    public static XElement El(string name, object content) => new(Tns + name, content);

    /// <summary>
    /// Blank values give null, which XElement content ignores, so optional fields are left out
    /// rather than written empty; other values are trimmed.
    /// </summary>
    public static XElement? OptionalEl(string name, string? value)
        => string.IsNullOrWhiteSpace(value) ? null : new XElement(Tns + name, value.Trim());
}
