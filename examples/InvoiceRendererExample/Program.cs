// Example of another program using InvoiceRenderer: parses an FA(3) invoice XML file and writes it as HTML.
// Arguments: the XML file's path and the invoice's KSeF number.
using InvoiceRenderer.Parsing;
using InvoiceRenderer.Rendering;

const string template = """
    <html><body>
    <h1>Faktura {{Invoice.Number}}</h1>
    <p>Numer KSeF: {{Invoice.KSeFNumber}}, data wystawienia: {{Invoice.IssueDate}}</p>
    <p>Sprzedawca: {{Seller.Name}}, NIP {{Seller.NIP}}</p>
    <p>Nabywca: {{Buyer.Name}}, NIP {{Buyer.NIP}}</p>
    <table>{{Invoice.Items}}</table>
    <table>{{Invoice.VatSummary}}</table>
    <p>Razem brutto: {{Invoice.TotalGross}} {{Invoice.Currency}}</p>
    </body></html>
    """;

var invoice = Fa3Parser.Parse(File.ReadAllText(args[0]));
// The file token only feeds the KSeF link and QR code, which this template leaves out.
Console.WriteLine(HtmlGenerator.Generate(template, args[1], invoice, string.Empty));
