/*
 * Drives invoice creation and sending through CreateInvoiceViewModel and SendInvoiceViewModel
 * against the provider that LocalServer builds. Start saves credentials and a seller profile,
 * NewInvoice fills in a two-line invoice, and CreateAndSend runs the create command and then sends
 * the result; each test then reads SentInvoiceStore. The remaining tests call InvoiceCalculator
 * and Fa3XmlWriter directly, without the server, to check line amounts, VAT slots and currency
 * fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using InvoiceRenderer.Models;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Invoices;
using Pridedor.Models;
using Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Services;
using Pridedor.ViewModels;
using Pridedor.ViewModels.InvoiceCreation;
using Xunit;

namespace Pridedor.Tests;

/// <summary>
/// Jobs J9, J10 and J12 (create and send, edit and resend, upload and send) through the view models
/// and KSeFLibrary to the KSeF stand-in, and the amount and VAT rules the invoice XML rests on.
/// </summary>
public class InvoiceCreationTests
{
    private const string SellerNip = "5261040828";
    /// <summary>
    /// Elements of the generated FA(3) XML are looked up in this namespace.
    /// </summary>
    private static readonly XNamespace Tns = Fa3XmlWriter.Tns;

    /// <summary>
    /// The credential NIP and the seller-profile NIP are set separately, so a test can make them
    /// differ. When sellerNip is omitted, the profile's NIP is empty.
    /// </summary>
    private static ServiceProvider Start(string credentialNip, string? sellerNip = null, string sellerAddress = "ul. Polna 1, 00-001 Warszawa")
    {
        var provider = LocalServer.Services();
        provider.GetRequiredService<CredentialService>().SaveCredentials(credentialNip, "token-h6", null);
        var configService = provider.GetRequiredService<ConfigService>();
        // Copies the current config with only Seller replaced, so other settings stay as they
        // were.
        configService.Config = configService.Config with
        {
            Seller = new SellerProfile { primaryInfo = new Party { NIP = sellerNip ?? string.Empty, Name = "Sprzedawca sp. z o.o.", CountryCode = "PL", AddressLine = sellerAddress } }
        };
        return provider;
    }

    private static CreateInvoiceViewModel NewInvoice(IServiceProvider provider, string number)
    {
        var editor = provider.GetRequiredService<CreateInvoiceViewModel>();
        editor.InvoiceNumber = number;
        editor.BuyerNip = "7740001454";
        editor.BuyerName = "Nabywca S.A.";
        editor.BuyerAddressLine = "ul. Długa 2, 80-001 Gdańsk";
        editor.Lines[0].Name = "Usługa";
        editor.Lines[0].UnitPrice = 100m;
        editor.AddLineCommand.Execute(null);
        editor.Lines[1].Name = "Towar";
        editor.Lines[1].Quantity = 2;
        editor.Lines[1].UnitPrice = 10m;
        editor.Lines[1].SelectedVatRate = VatRateOption.All[1];
        return editor;
    }

    /// <summary>
    /// Passing CreatedDraft lets the stored record keep the draft; the tests read Draft.Lines and
    /// reload a rejected invoice from it.
    /// </summary>
    private static async Task<SendInvoiceViewModel> CreateAndSend(IServiceProvider provider, CreateInvoiceViewModel editor)
    {
        await editor.CreateInvoiceCommand.ExecuteAsync(null);
        var sender = new SendInvoiceViewModel(provider.GetRequiredService<KSeFLibrary.KSeFLibrary>(),
            provider.GetRequiredService<DialogService>(), provider.GetRequiredService<CredentialService>(),
            provider.GetRequiredService<SentInvoiceStore>(), provider.GetRequiredService<InvoiceInfoService>(),
            editor.CreatedInvoice!, editor.CreatedDraft!);
        await sender.SendAsync();
        return sender;
    }

    /// <summary>
    /// Sends an uploaded invoice, which has no draft. QueuePosition and QueueCount give its place
    /// in the batch.
    /// </summary>
    private static SendInvoiceViewModel Upload(IServiceProvider provider, UploadedInvoice invoice, int position, int count) =>
        new(provider.GetRequiredService<KSeFLibrary.KSeFLibrary>(), provider.GetRequiredService<DialogService>(),
            provider.GetRequiredService<CredentialService>(), provider.GetRequiredService<SentInvoiceStore>(),
            provider.GetRequiredService<InvoiceInfoService>(), invoice) { QueuePosition = position, QueueCount = count };

    [Fact]
    public async Task NewInvoiceWithTwoLinesIsAccepted()
    {
        using var provider = Start(SellerNip);
        // The random suffix keeps the number from matching any other record in the store, which
        // Single requires.
        var editor = NewInvoice(provider, "FV/J9/" + Guid.NewGuid().ToString("N")[..6]);
        Assert.Equal(144.60m, editor.TotalGross);

        var sender = await CreateAndSend(provider, editor);

        Assert.Equal(string.Empty, sender.ErrorMessage);
        var record = provider.GetRequiredService<SentInvoiceStore>().GetAll().Single(r => r.InvoiceNumber == editor.InvoiceNumber);
        Assert.Equal(SentInvoiceState.Accepted, record.State);
        // The KSeF number begins with the seller's NIP and a dash.
        Assert.StartsWith(SellerNip + "-", record.KsefNumber);
        Assert.Equal((120m, 144.60m, 2), (record.NetAmount, record.GrossAmount, record.Draft.Lines.Count));
    }

    [Fact]
    public async Task CreateIsStoppedWithTheCheckMessages()
    {
        // An empty seller address makes the seller check list "adres" as missing.
        using var provider = Start(SellerNip, sellerAddress: "");
        var editor = NewInvoice(provider, "FV/J9/checks");
        editor.BuyerName = "";
        // Names of only whitespace leave the invoice with no usable items.
        editor.Lines[0].Name = editor.Lines[1].Name = " ";

        await editor.CreateInvoiceCommand.ExecuteAsync(null);

        Assert.Null(editor.CreatedInvoice);
        Assert.Equal("Pole jest wymagane", editor.GetErrors(nameof(editor.BuyerName)).Cast<System.ComponentModel.DataAnnotations.ValidationResult>().Single().ErrorMessage);
        Assert.Equal("Brak pozycji na fakturze.", editor.InvoiceItemErrorMessage);
        Assert.Equal("Brak wymaganych danych sprzedawcy", editor.SellerValidationMessage);
        Assert.Equal("adres", editor.MissingSellerFields);
    }

    [Fact]
    public async Task SendWithoutCredentialsShowsTheError()
    {
        using var provider = Start(SellerNip);
        var editor = NewInvoice(provider, "FV/J9/nocred");
        // Saving null token and certificate clears the credentials after the invoice was filled
        // in.
        provider.GetRequiredService<CredentialService>().SaveCredentials(SellerNip, null, null);

        var sender = await CreateAndSend(provider, editor);

        // The send error is shown, and the user can still go back to the editor.
        Assert.Equal(("Brak tokenu lub certyfikatu KSeF.", true, true), (sender.ErrorMessage, sender.ShowErrorField, sender.CanGoBackToEdit));
    }

    [Fact]
    public async Task RejectedInvoiceIsEditedAndResent()
    {
        // The seller NIP on the invoice is not the signed-in NIP, so KSeF rejects it; once the
        // credentials carry that NIP the edited invoice goes through and replaces the old record.
        using var provider = Start("1111111111", SellerNip);
        var store = provider.GetRequiredService<SentInvoiceStore>();
        var number = "FV/J10/" + Guid.NewGuid().ToString("N")[..6];
        var rejected = await CreateAndSend(provider, NewInvoice(provider, number));
        var first = store.GetAll().Single(r => r.InvoiceNumber == number);
        Assert.Equal(SentInvoiceState.Rejected, first.State);
        Assert.Contains("nie jest NIP-em sesji", rejected.ErrorMessage);

        provider.GetRequiredService<CredentialService>().SaveCredentials(SellerNip, "token-h6", null);
        var editor = provider.GetRequiredService<CreateInvoiceViewModel>();
        // Reloading the rejected record locks the invoice number, so the resent invoice keeps the
        // same number.
        editor.loadInvoice(first);
        Assert.True(editor.IsInvoiceNumberLocked);
        Assert.Equal(("Nabywca S.A.", 2, 144.60m), (editor.BuyerName, editor.Lines.Count, editor.TotalGross));
        var resent = await CreateAndSend(provider, editor);

        Assert.Equal(string.Empty, resent.ErrorMessage);
        var record = store.GetAll().Single(r => r.InvoiceNumber == number);
        // The store still holds one record for the number, but it has a new Id: the accepted send
        // replaced the rejected record.
        Assert.NotEqual(first.Id, record.Id);
        Assert.Equal(SentInvoiceState.Accepted, record.State);
    }

    [Fact]
    public async Task UploadedFilesGoOutInOneQueue()
    {
        using var provider = Start(SellerNip);
        var editor = NewInvoice(provider, "FV/J12/" + Guid.NewGuid().ToString("N")[..6]);
        await editor.CreateInvoiceCommand.ExecuteAsync(null);
        // Writes three files: a valid invoice, a copy with an empty P_2, and a truncated XML
        // fragment.
        var folder = Directory.CreateTempSubdirectory("h6-upload").FullName;
        var good = Path.Combine(folder, "dobra.xml");
        File.WriteAllBytes(good, Fa3XmlWriter.ToXmlBytes(editor.CreatedInvoice!));
        var noNumber = XDocument.Load(good);
        noNumber.Descendants(Tns + "P_2").Single().Value = "";
        var unnumbered = Path.Combine(folder, "bez-numeru.xml");
        noNumber.Save(unnumbered);
        var broken = Path.Combine(folder, "uszkodzona.xml");
        File.WriteAllText(broken, "<Faktura><Fa>");

        // Loading as the upload does: the broken file is left out with its message, the rest queue.
        Assert.Equal("Podano nie poprawny plik XML", Assert.Throws<InvalidDataException>(() => Fa3XmlWriter.ToXmlBytes(broken)).Message);
        // The file name without its extension is passed along; the test later checks that it is
        // not used as the invoice number.
        var queue = new[] { unnumbered, good }.Select(p => UploadedInvoice.FromXml(Fa3XmlWriter.ToXmlBytes(p), Path.GetFileNameWithoutExtension(p))).ToList();

        var first = Upload(provider, queue[0], 1, 2);
        await first.SendAsync();
        // An empty P_2 stops the send before anything reaches KSeF.
        Assert.Equal("Brak numeru faktury (Fa/P_2).", first.ErrorMessage);
        // Next skips the failed file so the queue can continue.
        first.NextCommand.Execute(null);
        Assert.True(first.MovedToNext);
        var second = Upload(provider, queue[1], 2, 2);
        await second.SendAsync();

        Assert.Equal(string.Empty, second.ErrorMessage);
        var stored = provider.GetRequiredService<SentInvoiceStore>().GetAll();
        Assert.Equal(SentInvoiceState.Accepted, stored.Single(r => r.InvoiceNumber == editor.InvoiceNumber).State);
        Assert.DoesNotContain(stored, r => r.InvoiceNumber == "bez-numeru");
    }

    private static InvoiceLine Line(PriceCalculation priceBase, decimal quantity, decimal price, VatRate rate) =>
        new() { LineNumber = 1, Name = "x", Unit = "szt.", Quantity = quantity, PriceBase = priceBase, UnitPrice = price, VatRate = rate };

    /// <summary>
    /// Shared by the calculator and writer tests as the 23% rate.
    /// </summary>
    private static readonly VatRate Vat23 = new() { Type = VatRateType.Numeric, Rate = 23 };

    [Fact]
    public void LineAmountsFollowThePriceBase()
    {
        var calculator = new InvoiceCalculator();
        // Net: the rounded net total carries the VAT. Gross: VAT comes out of the rounded gross.
        Assert.Equal(new InvoiceLineAmounts(3.333m, 4.09959m, 10.00m, 2.30m, 12.30m), calculator.Calculate(Line(PriceCalculation.Net, 3, 3.333m, Vat23)));
        // 123 gross at 23% splits as 123 / 1.23 = 100.00 net and 23.00 VAT.
        Assert.Equal(new InvoiceLineAmounts(100m, 123m, 100.00m, 23.00m, 123.00m), calculator.Calculate(Line(PriceCalculation.Gross, 1, 123m, Vat23)));
        // An exempt rate adds no VAT, so 2 × 50 gives 100 both net and gross.
        Assert.Equal(new InvoiceLineAmounts(50m, 50m, 100m, 0m, 100m), calculator.Calculate(Line(PriceCalculation.Gross, 2, 50m, new VatRate { Type = VatRateType.Zwolniona })));
    }

    /// <summary>
    /// Builds one 100.00-net line per rate with a matching VatSummary. The invoice totals stay zero
    /// because the assertions read only the per-rate and currency fields.
    /// </summary>
    private static Invoice InvoiceWith(string currency, decimal? rate, params VatRate[] rates)
    {
        var body = new InvoiceBody
        {
            Currency = currency, ExchangeRate = rate, Type = InvoiceType.Standard, IssueDate = DateTime.Today, SaleDate = DateTime.Today, Number = "FV/1",
            TotalNet = 0, TotalVat = 0, TotalGross = 0
        };
        var calculator = new InvoiceCalculator();
        foreach (var vat in rates)
        {
            var amounts = calculator.Calculate(Line(PriceCalculation.Net, 1, 100m, vat));
            body.Lines.Add(Line(PriceCalculation.Net, 1, 100m, vat));
            body.VatSummaries.Add(new VatSummary { VatRate = vat, Net = amounts.NetValue, Vat = amounts.VatValue });
        }
        return new Invoice { Header = new Header { CreatedAt = DateTime.UtcNow }, Seller = new Party { NIP = SellerNip }, Buyer = new Party(), Body = body };
    }

    /// <summary>
    /// SingleOrDefault gives null when the element is absent and throws if it occurs more than
    /// once.
    /// </summary>
    private static string? Field(XDocument xml, string name) => xml.Descendants(Tns + name).SingleOrDefault()?.Value;

    [Fact]
    public void VatTotalsGoToTheSlotOfTheirRate()
    {
        var xml = Fa3XmlWriter.Build(InvoiceWith("PLN", null, Vat23, new VatRate { Type = VatRateType.Numeric, Rate = 8 },
            new VatRate { Type = VatRateType.Numeric, Rate = 5 }, new VatRate { Type = VatRateType.Zwolniona }, new VatRate { Type = VatRateType.NiePodlegaII }));

        // Each rate fills its own slot pair: 23% → _1, 8% → _2, 5% → _3. Exempt goes to P_13_7 and
        // NiePodlegaII to P_13_9, both with no P_14 field.
        Assert.Equal(["P_13_1=100.00", "P_14_1=23.00", "P_13_2=100.00", "P_14_2=8.00", "P_13_3=100.00", "P_14_3=5.00", "P_13_7=100.00", "P_13_9=100.00"],
            xml.Descendants(Tns + "Fa").Elements().Where(e => e.Name.LocalName.StartsWith("P_13_") || e.Name.LocalName.StartsWith("P_14_")).Select(e => $"{e.Name.LocalName}={e.Value}"));
        // A PLN invoice carries no exchange rate.
        Assert.Null(Field(xml, "KursWaluty"));
        // 12% has no slot, so building the XML throws.
        Assert.Equal("Nieobsługiwana stawka VAT: 12%.",
            Assert.Throws<InvalidOperationException>(() => Fa3XmlWriter.Build(InvoiceWith("PLN", null, new VatRate { Type = VatRateType.Numeric, Rate = 12 }))).Message);
    }

    [Fact]
    public void ForeignCurrencyCarriesTheRateAndVatInPln()
    {
        var path = Path.Combine(TestEnvironment.Root, "faktura-eur.xml");
        Fa3XmlWriter.Save(InvoiceWith("EUR", 4.3215m, Vat23), path);
        var xml = XDocument.Load(path);

        // The VAT stays in EUR in P_14_1, and P_14_1W carries it in PLN: 23.00 × 4.3215 = 99.3945,
        // rounded to 99.39.
        Assert.Equal(("EUR", "23.00", "99.39", "4.3215"), (Field(xml, "KodWaluty"), Field(xml, "P_14_1"), Field(xml, "P_14_1W"), Field(xml, "KursWaluty")));
        // An invoice that fails to build leaves the file saved earlier as it was.
        Assert.Equal("Faktura w walucie obcej wymaga kursu waluty.",
            Assert.Throws<InvalidOperationException>(() => Fa3XmlWriter.Save(InvoiceWith("EUR", null, Vat23), path)).Message);
        // The file still holds the rate from the first, successful save.
        Assert.Equal("4.3215", Field(XDocument.Load(path), "KursWaluty"));
    }
}
