/*
 * Exercises KSeFLibrary the way another program would use it. Services come from
 * AddApplicationServices under an application name, invoices are built as InvoiceRenderer models,
 * and sending, status lookup, certificate import and deletion, credential storage and the session
 * expiry check all go through Library's public calls. The application name decides whether
 * credentials and sessions survive into a new service provider. The last test writes an invoice
 * with Fa3XmlWriter, parses it back with Fa3Parser and fills an HTML template through
 * HtmlGenerator, so the writer, parser and renderer are checked against each other.
 */
extern alias renderer;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Invoices.Models;
using KSeFLibrary.Services;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Invoices;
using Pridedor.Rendering.Models.InvoiceModel;
using renderer::InvoiceRenderer.Parsing;
using renderer::InvoiceRenderer.Rendering;
using Xunit;
using Header = InvoiceRenderer.Models.Header;
using Invoice = InvoiceRenderer.Models.Invoice;
using Library = KSeFLibrary.KSeFLibrary;

namespace Pridedor.Tests;

/// <summary>KSeFLibrary's calls for other programs, through its own registration and the KSeF stand-in, and the FA(3) HTML renderer.</summary>
public class LibraryTests
{
    /// <summary>
    /// A fixed seller NIP shared by these tests; the certificate and credential tests store data
    /// under it.
    /// </summary>
    const string Nip = "5261040828";

    /// <summary>
    /// Each call builds a fresh container. The default name is the registration that keeps nothing
    /// on disk, as the theory near the end checks.
    /// </summary>
    static ServiceProvider Provider(string appName = "ksef_client") =>
        new ServiceCollection().AddApplicationServices(appName).BuildServiceProvider();

    /// <summary>
    /// A euro invoice with an exchange rate, so the writer and parser get a non-PLN case. One line
    /// of 2 × 50 net at 23% gives net 100, VAT 23 and gross 123, the totals the HTML test reads
    /// back.
    /// </summary>
    static Invoice NewInvoice(string number, string nip = Nip)
    {
        var rate = new VatRate { Type = VatRateType.Numeric, Rate = 23 };
        var body = new InvoiceBody
        {
            Currency = "EUR", ExchangeRate = 4.3215m, Type = InvoiceType.Standard, Number = number, IssueDate = new DateTime(2026, 3, 5),
            SaleDate = new DateTime(2026, 3, 5), TotalNet = 100m, TotalVat = 23m, TotalGross = 123m
        };
        body.Lines.Add(new InvoiceLine { LineNumber = 1, Name = "Usługa", Unit = "szt", Quantity = 2, PriceBase = PriceCalculation.Net, UnitPrice = 50m, VatRate = rate });
        body.VatSummaries.Add(new VatSummary { VatRate = rate, Net = 100m, Vat = 23m });
        return new Invoice
        {
            Header = new Header { CreatedAt = DateTime.Now },
            Seller = new Party { NIP = nip, Name = "Sprzedawca", AddressLine = "ul. Prosta 1", Email = "biuro@sprzedawca.pl" },
            Buyer = new Party { NIP = "7740001454", Name = "Nabywca", AddressLine = "ul. Krótka 2" },
            Body = body
        };
    }

    /// <summary>
    /// Collects the submission from the send's progress reports. Because of ??=, only the first
    /// report that carries a submission is kept, so the reference numbers are those from that
    /// report.
    /// </summary>
    sealed class SubmissionProgress : IProgress<InvoiceSendProgress>
    {
        public InvoiceSubmission? Submission { get; private set; }
        public void Report(InvoiceSendProgress value) => Submission ??= value.Submission;
    }

    [Fact]
    public async Task StatusIsFoundByReferenceAndByInvoiceNumber()
    {
        using var provider = Provider();
        var ksef = provider.GetRequiredService<Library>();
        var progress = new SubmissionProgress();
        var sent = await ksef.SendInvoice(Nip, AuthRequest.FromToken("token"), NewInvoice("FV/STATUS/1"), progress);

        // A lookup by reference needs both the invoice reference and the session reference that
        // the progress captured.
        var byReference = await ksef.InvoiceStatus(Nip, "token", progress.Submission!.InvoiceReferenceNumber, progress.Submission.SessionReferenceNumber);
        // A lookup by invoice number must find the session the invoice went through. An unknown
        // number gives a result with status 404 rather than an exception.
        var byNumber = await ksef.InvoiceStatusFromNumber(Nip, "token", "FV/STATUS/1", DateTimeOffset.Now);
        var unknown = await ksef.InvoiceStatusFromNumber(Nip, "token", "FV/STATUS/2", DateTimeOffset.Now);

        Assert.True(sent.IsSuccess);
        Assert.Equal(sent.KsefInvoiceNumber, byReference.KsefInvoiceNumber);
        Assert.Equal((true, sent.KsefInvoiceNumber, sent.SessionReferenceNumber), (byNumber.IsSuccess, byNumber.KsefInvoiceNumber, byNumber.SessionReferenceNumber));
        Assert.Equal((false, 404), (unknown.IsSuccess, unknown.statusCode));

        // Over KSeF's request limit the sent invoice is not reported as never sent.
        Environment.SetEnvironmentVariable("KSEF_STANDIN_RATE_LIMIT", "0");
        try
        {
            using var limited = Provider();
            var refused = await limited.GetRequiredService<Library>().InvoiceStatusFromNumber(Nip, "token", "FV/STATUS/1", DateTimeOffset.Now);
            Assert.Equal((false, 429), (refused.IsSuccess, refused.statusCode));
        }
        finally
        {
            Environment.SetEnvironmentVariable("KSEF_STANDIN_RATE_LIMIT", null);
        }
    }

    [Fact]
    public void SessionIsValidUntilItsExpiryWhateverTheMachineTimeZone()
    {
        // Expiry is given in UTC. Thirty minutes ahead counts as valid, but five seconds ahead
        // does not, so a session about to expire is already treated as invalid.
        Assert.True(new KSeFSession("sesja", DateTimeOffset.UtcNow.AddMinutes(30), null!).IsValid());
        Assert.False(new KSeFSession("sesja", DateTimeOffset.UtcNow.AddSeconds(5), null!).IsValid());
    }

    [Fact]
    public async Task ImportedCertificateIsStoredAndDeletingItClearsTheCredentialsThatUseIt()
    {
        // A self-signed RSA certificate valid from yesterday to tomorrow. Its key is written as
        // encrypted PKCS#8 PEM under the password haslo, which ImportCertificate is then given.
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Test KSeF", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var certPath = Path.Combine(TestEnvironment.Root, "ksef.crt");
        var keyPath = Path.Combine(TestEnvironment.Root, "ksef.key");
        File.WriteAllText(certPath, certificate.ExportCertificatePem());
        File.WriteAllText(keyPath, rsa.ExportEncryptedPkcs8PrivateKeyPem("haslo", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
        using var provider = Provider();
        var ksef = provider.GetRequiredService<Library>();

        // Import stores the certificate and returns its thumbprint; UpdateCredentials then ties
        // the NIP to the same certificate and key files.
        var info = ksef.ImportCertificate(certPath, keyPath, "haslo");
        ksef.UpdateCredentials(Nip, certPath, keyPath, "haslo");
        using (var stored = provider.GetRequiredService<CertificateStoreService>().Load(info.Thumbprint))
            Assert.True(stored.HasPrivateKey);
        // A token request with no token keeps the stored certificate.
        Assert.Equal(404, (await ksef.InvoiceStatusFromNumber(Nip, "", "FV/CERT/1", DateTimeOffset.Now)).statusCode);
        // The 404 shows the call got past sign-in to the invoice search. The credentials still
        // hold the certificate afterwards.
        provider.GetRequiredService<CredentialsService<CredentialsData>>().GetCredentials(Nip, out var kept);
        Assert.NotNull(kept.Certificate);

        // The thumbprint is passed in lower case, so deletion must match regardless of case.
        // Deleting also drops the credentials of the NIP that used the certificate, and a second
        // delete returns false.
        Assert.True(await ksef.DeleteCertificate(info.Thumbprint.ToLowerInvariant()));
        Assert.False(provider.GetRequiredService<CredentialsService<CredentialsData>>().HasCredentials(Nip));
        Assert.False(await ksef.DeleteCertificate(info.Thumbprint));
    }

    [Fact]
    public void CredentialsAreUpdatedAndCleared()
    {
        using var provider = Provider();
        var ksef = provider.GetRequiredService<Library>();
        var credentials = provider.GetRequiredService<CredentialsService<CredentialsData>>();

        // A second update replaces the stored token instead of adding another entry.
        ksef.UpdateCredentials(Nip, "first");
        ksef.UpdateCredentials(Nip, "second");
        credentials.GetCredentials(Nip, out var stored);
        Assert.Equal("second", stored.Token);

        // Clearing removes the NIP's whole entry, not just the token.
        ksef.ClearCredentials(Nip);
        Assert.False(credentials.HasCredentials(Nip));
    }

    [Theory]
    [InlineData("ksef_client", false)]
    [InlineData("Pridedor", true)]
    public async Task OnlyTheKsefClientRegistrationKeepsNothingOnDisk(string appName, bool kept)
    {
        // A random ten-digit NIP, so data an earlier run left on disk under the Pridedor name
        // cannot match.
        var nip = Random.Shared.NextInt64(1_000_000_000, 10_000_000_000).ToString();
        string? firstSession;
        // The first provider is disposed before the second is built, so anything the second sees
        // must come from storage, not from memory.
        using (var first = Provider(appName))
            firstSession = (await first.GetRequiredService<Library>().SendInvoice(nip, AuthRequest.FromToken("token"), NewInvoice("FV/DISK/1", nip))).SessionReferenceNumber;

        using var second = Provider(appName);
        var ksef = second.GetRequiredService<Library>();
        var credentialsKept = second.GetRequiredService<CredentialsService<CredentialsData>>().HasCredentials(nip);
        // The resend reuses the first session reference only if that session was stored. Under
        // ksef_client a new reference is expected.
        var again = await ksef.SendInvoice(nip, AuthRequest.FromToken("token"), NewInvoice("FV/DISK/2", nip));
        // Credentials and the cached session are cleared afterwards, so the Pridedor case leaves
        // nothing behind for later runs.
        ksef.ClearCredentials(nip);
        await ksef._service.InvalidateCache(nip);

        Assert.Equal((kept, kept), (credentialsKept, again.SessionReferenceNumber == firstSession));
    }

    [Fact]
    public void WrittenInvoiceIsParsedAndRenderedAsHtmlWithItsQr()
    {
        // Round trip: the model is written as FA(3) XML bytes and parsed back by the renderer's
        // own parser.
        var xml = Encoding.UTF8.GetString(Fa3XmlWriter.ToXmlBytes(NewInvoice("FV/HTML/1")));

        var invoice = Fa3Parser.Parse(xml);
        // The template fields are filled from the parsed invoice. The KSeF number and token passed
        // in only appear in the number field and the link.
        var html = HtmlGenerator.Generate("{{Invoice.Number}}|{{Invoice.KSeFNumber}}|{{Seller.NIP}}|{{Invoice.TotalGross}}|{{Invoice.KSeFLink}}|<img src=\"{{Invoice.KSeFQr}}\">|{{Invoice.Items}}|{{Seller.Contact}}",
            "5261040828-20260305-0123456789AB-CD", invoice, "token");

        Assert.Equal(("FV/HTML/1", Nip, "Nabywca", 23m, 123m), (invoice.Body.Number, invoice.Seller.NIP, invoice.Buyer.Name, invoice.Body.TotalVat, invoice.Body.TotalGross));
        Assert.Equal((2m, 50m, 100m, 23m), (invoice.Body.Lines[0].Quantity, invoice.Body.Lines[0].UnitNetPrice, invoice.Body.VatSummaries[0].Net, invoice.Body.VatSummaries[0].Vat));
        // The gross amount prints with a decimal comma as 123,00. The link joins the seller NIP,
        // the issue date as dd-MM-yyyy and the token, and the QR code is a PNG data URI.
        Assert.StartsWith("FV/HTML/1|5261040828-20260305-0123456789AB-CD|5261040828|123,00|https://qr.ksef.mf.gov.pl/invoice/5261040828/05-03-2026/token|<img src=\"data:image/png;base64,iVBOR", html);
        Assert.Contains("Usługa", html);
        Assert.Contains("biuro@sprzedawca.pl", html);
    }
}
