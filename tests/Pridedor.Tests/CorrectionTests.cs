using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using KSeFLibrary.Core;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Invoices;
using Pridedor.Services;
using Pridedor.ViewModels;
using Pridedor.ViewModels.InvoiceCreation;
using Xunit;
using Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Tests;

/// <summary>Job J13 (correction invoice) and the correction writer's difference rules.</summary>
public class CorrectionTests
{
    /// <summary>
    /// The same NIP is the seller (Podmiot1) in the invoice XML and the NIP the first test signs in
    /// with. InvoiceCreationTests shows that KSeF rejects an invoice whose seller NIP is not the
    /// session NIP.
    /// </summary>
    const string SellerNip = "5261040828";
    /// <summary>
    /// One net-priced row at 23%: 2 units × 100.00 net = 200.00 in P_11.
    /// </summary>
    const string NetRow = "<FaWiersz><NrWierszaFa>1</NrWierszaFa><P_7>Usługa</P_7><P_8A>szt.</P_8A><P_8B>2</P_8B><P_9A>100.00</P_9A><P_11>200.00</P_11><P_12>23</P_12></FaWiersz>";
    /// <summary>
    /// The totals that match NetRow in the 23% slots: 200.00 net, 46.00 VAT (23% of 200) and 246.00
    /// gross.
    /// </summary>
    const string NetTotals = "<P_13_1>200.00</P_13_1><P_14_1>46.00</P_14_1><P_15>246.00</P_15>";

    /// <summary>
    /// FA(3) invoice template whose rows, totals and Adnotacje/P_18 can be swapped out. The default
    /// "2" is the FA "no" for reverse charge; the reverse-charge test expects the correction to
    /// write "1" instead.
    /// </summary>
    static string InvoiceXml(string rows = NetRow, string totals = NetTotals, string reverseCharge = "2") => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/">
          <Naglowek><KodFormularza kodSystemowy="FA (3)" wersjaSchemy="1-0E">FA</KodFormularza><WariantFormularza>3</WariantFormularza><DataWytworzeniaFa>2025-05-01T10:00:00Z</DataWytworzeniaFa></Naglowek>
          <Podmiot1><DaneIdentyfikacyjne><NIP>{SellerNip}</NIP><Nazwa>Sprzedawca</Nazwa></DaneIdentyfikacyjne><Adres><KodKraju>PL</KodKraju><AdresL1>ul. Polna 1, Warszawa</AdresL1></Adres></Podmiot1>
          <Podmiot2><DaneIdentyfikacyjne><NIP>7010000001</NIP><Nazwa>Nabywca</Nazwa></DaneIdentyfikacyjne><Adres><KodKraju>PL</KodKraju><AdresL1>ul. Stara 1, Kraków</AdresL1></Adres><DaneKontaktowe><Email>a@b.pl</Email></DaneKontaktowe><JST>2</JST><GV>2</GV></Podmiot2>
          <Fa><KodWaluty>PLN</KodWaluty><P_1>2025-05-01</P_1><P_2>FV/1/2025</P_2>{totals}<Adnotacje><P_16>2</P_16><P_17>2</P_17><P_18>{reverseCharge}</P_18></Adnotacje><RodzajFaktury>VAT</RodzajFaktury>{rows}</Fa>
        </Faktura>
        """;

    /// <summary>
    /// Every test starts from parsed XML rather than from a built model. The fixed CorrectionNumber
    /// is how the first test finds the stored correction record.
    /// </summary>
    static CorrectionCreationViewModel Editor(string xml, string ksefNumber = "KSEF-1")
        => new(CorrectionInvoiceParser.Parse(xml, ksefNumber)) { CorrectionNumber = "KOR/1/2025" };

    /// <summary>
    /// Fails the test unless StatusMessage is empty, which is how the command reports success. It
    /// then returns the Fa element, matched by local name so the FA(3) namespace need not be
    /// spelled out.
    /// </summary>
    static XElement Fa(CorrectionCreationViewModel editor)
    {
        editor.CreateCorrectionCommand.Execute(null);
        Assert.Equal(string.Empty, editor.StatusMessage);
        return XDocument.Parse(Encoding.UTF8.GetString(editor.CreatedCorrection!.Content)).Root!.Elements().Single(e => e.Name.LocalName == "Fa");
    }

    /// <summary>
    /// Walks the path one child at a time by local name and gives null at the first missing step
    /// instead of throwing. This lets tests assert that an element is absent with Assert.Null.
    /// </summary>
    static string? Value(XElement parent, params string[] path)
        => path.Aggregate((XElement?)parent, (e, name) => e?.Elements().FirstOrDefault(c => c.Name.LocalName == name))?.Value;

    [Fact]
    public async Task CorrectionOfAnAcceptedInvoiceIsSentAndAccepted()
    {
        using var provider = LocalServer.Services();
        var credentials = provider.GetRequiredService<CredentialService>();
        credentials.SaveCredentials(SellerNip, "token-testowy", null);
        // As the settings do: new credentials drop the cached tokens.
        await provider.GetRequiredService<KsefTokenService>().ClearTokens();
        var library = provider.GetRequiredService<KSeFLibrary.KSeFLibrary>();
        var original = await library.SendInvoice(SellerNip, AuthRequest.FromToken("token-testowy"), Encoding.UTF8.GetBytes(InvoiceXml()));
        Assert.True(original.IsSuccess, original.message);

        // As InvoiceActionsViewModel.CreateInvoiceCorrection: the XML from KSeF, parsed, into the editor.
        var ksef = provider.GetRequiredService<KsefService>();
        // The correction is built from the XML that KSeF returns for the accepted invoice, not
        // from the local template, so the parser is exercised on what the server stores.
        var editor = Editor(await ksef.GetInvoiceXml(original.KsefInvoiceNumber), original.KsefInvoiceNumber);
        editor.Lines[0].Quantity = 3;
        editor.BuyerAddressLine = "ul. Nowa 2, Kraków";
        // Raising the quantity from 2 to 3 adds one unit: 100.00 net + 23.00 VAT = 123. The
        // address change adds nothing to the amount.
        Assert.Equal(123m, editor.GrossDifference);
        editor.CreateCorrectionCommand.Execute(null);

        // As CorrectionCreationWindow.ViewModel_CorrectionCreated.
        var store = provider.GetRequiredService<SentInvoiceStore>();
        var send = new SendInvoiceViewModel(library, provider.GetRequiredService<DialogService>(), credentials, store,
            provider.GetRequiredService<InvoiceInfoService>(), editor.CreatedCorrection!, canGoBackToEdit: true);
        await send.SendAsync();
        Assert.Equal(string.Empty, send.ErrorMessage);
        var sent = store.GetAll().Single(record => record.InvoiceNumber == "KOR/1/2025");
        var fa = XDocument.Parse(await ksef.GetInvoiceXml(sent.KsefNumber!)).Root!.Elements().Single(e => e.Name.LocalName == "Fa");
        Assert.Equal("KOR", Value(fa, "RodzajFaktury"));
        Assert.Equal(original.KsefInvoiceNumber, Value(fa, "DaneFaKorygowanej", "NrKSeFFaKorygowanej"));
        // Podmiot2K keeps the buyer as it was on the corrected invoice ("ul. Stara 1"), even
        // though the editor's address was changed to "ul. Nowa 2".
        Assert.Equal("ul. Stara 1, Kraków", Value(fa, "Podmiot2K", "Adres", "AdresL1"));
    }

    [Fact]
    public void NoChangesAndADateBeforeTheOriginalAreRefused()
    {
        // With nothing edited, the command is refused before any XML is written.
        var editor = Editor(InvoiceXml());
        editor.CreateCorrectionCommand.Execute(null);
        Assert.Equal("Nie wprowadzono zmian.", editor.StatusMessage);

        // A quantity of 0 counts as a change, so the no-change check passes and the refusal has to
        // come from the date. 30 April 2025 is one day before the original's P_1 of 2025-05-01.
        editor.Lines[0].Quantity = 0;
        editor.CorrectionIssueDate = new DateTimeOffset(2025, 4, 30, 0, 0, 0, TimeSpan.Zero);
        editor.CreateCorrectionCommand.Execute(null);
        Assert.Equal("Data wystawienia korekty nie może być wcześniejsza niż data faktury korygowanej.", editor.StatusMessage);
        Assert.Null(editor.CreatedCorrection);
    }

    [Fact]
    public void NetInvoiceCarriesBeforeAndAfterRowsAndNetDifferences()
    {
        var editor = Editor(InvoiceXml());
        // Cuts the quantity from 2 to 1, halving the row from 200.00 to 100.00 net.
        editor.Lines[0].Quantity = 1;
        var fa = Fa(editor);

        var rows = fa.Elements().Where(e => e.Name.LocalName == "FaWiersz").ToList();
        // The writer emits the original row marked StanPrzed=1 followed by the corrected row
        // without that marker.
        Assert.Equal(["1", null], rows.Select(row => Value(row, "StanPrzed")));
        Assert.Equal(["200.00", "100.00"], rows.Select(row => Value(row, "P_11")));
        // The totals are differences, not new values: 100 − 200 = −100.00 net, −23.00 VAT and
        // −123.00 gross.
        Assert.Equal(("-100.00", "-23.00", "-123.00"), (Value(fa, "P_13_1"), Value(fa, "P_14_1"), Value(fa, "P_15")));
        // An unchanged buyer produces no Podmiot2K.
        Assert.Null(Value(fa, "Podmiot2K"));
    }

    [Fact]
    public void GrossInvoiceTakesVatOutOfTheGrossValue()
    {
        // A gross-priced row carries P_9B (gross unit price) and P_11A (gross value) instead of
        // P_9A/P_11. Its totals, 100/23/123, are the gross 123.00 split at 23%.
        var editor = Editor(InvoiceXml(
            "<FaWiersz><NrWierszaFa>1</NrWierszaFa><P_7>Towar</P_7><P_8A>szt.</P_8A><P_8B>1</P_8B><P_9B>123.00</P_9B><P_11A>123.00</P_11A><P_12>23</P_12></FaWiersz>",
            "<P_13_1>100.00</P_13_1><P_14_1>23.00</P_14_1><P_15>123.00</P_15>"));
        Assert.Equal("Brutto", editor.PriceBaseLabel);
        // Doubles the gross unit price from 123 to 246, so the row's gross rises by 123.00.
        editor.Lines[0].UnitPrice = 246m;
        var fa = Fa(editor);

        var corrected = fa.Elements().Last(e => e.Name.LocalName == "FaWiersz");
        Assert.Equal(("246.00", "246.00", null), (Value(corrected, "P_9B"), Value(corrected, "P_11A"), Value(corrected, "P_11")));
        // The VAT is taken out of the gross difference: 123 × 23/123 = 23.00 VAT, leaving 100.00
        // net.
        Assert.Equal(("100.00", "23.00", "123.00"), (Value(fa, "P_13_1"), Value(fa, "P_14_1"), Value(fa, "P_15")));
    }

    [Fact]
    public void ReverseChargeMovesTheNetToItsSlotAndSetsP18()
    {
        var editor = Editor(InvoiceXml());
        // Switches the only row from 23% to reverse charge (VatRateType.Odwrotne).
        editor.Lines[0].SelectedVatRate = VatRateOption.Find(VatRateType.Odwrotne, null)!;
        var fa = Fa(editor);

        // The 23% slot loses the whole row (−200.00 net, −46.00 VAT), and the same 200.00 net
        // reappears in the reverse-charge slot P_13_10.
        Assert.Equal(("-200.00", "-46.00", "200.00"), (Value(fa, "P_13_1"), Value(fa, "P_14_1"), Value(fa, "P_13_10")));
        // Gross falls only by the VAT: 246.00 before, 200.00 after, a difference of −46.00.
        Assert.Equal("-46.00", Value(fa, "P_15"));
        Assert.Equal("1", Value(fa, "Adnotacje", "P_18"));
    }

    [Fact]
    public void ChangedBuyerKeepsTheOriginalInPodmiot2KButContactOnlyDoesNot()
    {
        // A changed name is a buyer change, so the original buyer is kept in Podmiot2K.
        var editor = Editor(InvoiceXml());
        editor.BuyerName = "Nabywca Nowy";
        var fa = Fa(editor);
        var buyer = fa.Parent!.Elements().Single(e => e.Name.LocalName == "Podmiot2");
        Assert.Equal("Nabywca", Value(fa, "Podmiot2K", "DaneIdentyfikacyjne", "Nazwa"));
        Assert.Equal("Nabywca Nowy", Value(buyer, "DaneIdentyfikacyjne", "Nazwa"));
        // The amounts are untouched, so the difference is 0.00 and no FaWiersz rows are written.
        Assert.Equal("0.00", Value(fa, "P_15"));
        Assert.Empty(fa.Elements().Where(e => e.Name.LocalName == "FaWiersz"));

        // A fresh editor is needed because the previous one already holds a created correction.
        editor = Editor(InvoiceXml());
        editor.BuyerEmail = "nowy@b.pl";
        fa = Fa(editor);
        // Contact data alone does not count as a buyer change, so no Podmiot2K is written, yet the
        // new email still reaches Podmiot2.
        Assert.Null(Value(fa, "Podmiot2K"));
        Assert.Equal("nowy@b.pl", Value(fa.Parent!, "Podmiot2", "DaneKontaktowe", "Email"));
    }
}
