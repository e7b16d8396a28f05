// Example of another program using KSeFLibrary: registration, credentials, sending an invoice,
// then its status by reference and by invoice number.
using KSeFLibrary.Core;
using KSeFLibrary.Core.Invoices.Models;
using KSeFLibrary.Services;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Rendering.Models.InvoiceModel;
using Header = InvoiceRenderer.Models.Header;
using Invoice = InvoiceRenderer.Models.Invoice;

const string nip = "5261040828", token = "my-ksef-token";

// "ksef_client" keeps no disk cache; any other application name keeps credentials, tokens and sessions on disk.
using var provider = new ServiceCollection().AddApplicationServices("ksef_client").BuildServiceProvider();
var ksef = provider.GetRequiredService<KSeFLibrary.KSeFLibrary>();
ksef.UpdateCredentials(nip, token);

var rate = new VatRate { Type = VatRateType.Numeric, Rate = 23 };
var body = new InvoiceBody
{
    Currency = "PLN", Type = InvoiceType.Standard, Number = $"FV/{DateTime.Now:yyyyMMdd-HHmmss}",
    IssueDate = DateTime.Today, SaleDate = DateTime.Today, TotalNet = 100m, TotalVat = 23m, TotalGross = 123m
};
body.Lines.Add(new InvoiceLine { LineNumber = 1, Name = "Usługa", Unit = "szt", Quantity = 1, PriceBase = PriceCalculation.Net, UnitPrice = 100m, VatRate = rate });
body.VatSummaries.Add(new VatSummary { VatRate = rate, Net = 100m, Vat = 23m });
var invoice = new Invoice
{
    Header = new Header { CreatedAt = DateTime.Now },
    Seller = new Party { NIP = nip, Name = "Sprzedawca sp. z o.o.", AddressLine = "ul. Prosta 1, 00-001 Warszawa" },
    Buyer = new Party { NIP = "7740001454", Name = "Nabywca S.A.", AddressLine = "ul. Krótka 2, 00-002 Warszawa" },
    Body = body
};

// The invoice reference number comes with the progress reports; a blank token uses the stored one.
var progress = new SubmissionProgress();
var sent = await ksef.SendInvoice(nip, new AuthRequest(), invoice, progress);
var submission = progress.Submission!;
Console.WriteLine($"Sent {body.Number}: {Show(sent)}");

var byReference = await ksef.InvoiceStatus(nip, token, submission.InvoiceReferenceNumber, submission.SessionReferenceNumber);
Console.WriteLine($"Status by reference {submission.InvoiceReferenceNumber}: {Show(byReference)}");

var byNumber = await ksef.InvoiceStatusFromNumber(nip, token, body.Number, DateTimeOffset.Now);
Console.WriteLine($"Status by invoice number {body.Number}: {Show(byNumber)}");

static string Show(InvoiceResultStatus status) => status.IsSuccess
    ? $"accepted, KSeF number {status.KsefInvoiceNumber}"
    : $"not accepted, {status.statusCode} {status.message}";

sealed class SubmissionProgress : IProgress<InvoiceSendProgress>
{
    public InvoiceSubmission? Submission { get; private set; }
    public void Report(InvoiceSendProgress value) => Submission ??= value.Submission;
}
