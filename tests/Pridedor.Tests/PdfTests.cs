/*
 * Checks the invoice PDF, print and UPO paths and KSeFLibrary's GeneratePdf against invoices sent
 * through the library. InvoiceXml builds a minimal FA(3) document by hand. Send saves the NIP and
 * token, sends each number and wraps the resulting KSeF numbers as grid rows, which the tests pass
 * to KsefService or InvoiceActionsViewModel as the window would. Page counts are read back with
 * PdfSharpCore, and the last two tests check the file token hash and the QR link without sending
 * anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using KSeF.Client.Core.Models.Invoices;
using KSeFLibrary.Core;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Pdf.IO;
using Pridedor.Models;
using Pridedor.Services;
using Pridedor.ViewModels;
using Xunit;

namespace Pridedor.Tests;

/// <summary>The PDF jobs J4-J6 and J8 (preview, print, save as PDF, UPO), KSeFLibrary's GeneratePdf and the KSeF QR link rule.</summary>
public class PdfTests
{
    const string Nip = "7010005520";
    const string Token = "token-h5";

    /// <summary>
    /// Only the seller NIP and the invoice number vary; an empty seller NIP is used to get an empty
    /// QR link. The totals, 100 + 23 = 123, match the single line.
    /// </summary>
    static string InvoiceXml(string number, string sellerNip = Nip) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/">
          <Naglowek><KodFormularza kodSystemowy="FA (3)" wersjaSchemy="1-0E">FA</KodFormularza><WariantFormularza>3</WariantFormularza><DataWytworzeniaFa>2026-03-05T10:00:00Z</DataWytworzeniaFa></Naglowek>
          <Podmiot1><DaneIdentyfikacyjne><NIP>{sellerNip}</NIP><Nazwa>Sprzedawca</Nazwa></DaneIdentyfikacyjne><Adres><KodKraju>PL</KodKraju><AdresL1>ul. Długa 5, Warszawa</AdresL1></Adres></Podmiot1>
          <Podmiot2><DaneIdentyfikacyjne><NIP>5260250274</NIP><Nazwa>Nabywca</Nazwa></DaneIdentyfikacyjne><Adres><KodKraju>PL</KodKraju><AdresL1>ul. Krótka 7, Kraków</AdresL1></Adres></Podmiot2>
          <Fa><KodWaluty>PLN</KodWaluty><P_1>2026-03-05</P_1><P_2>{number}</P_2><P_13_1>100.00</P_13_1><P_14_1>23.00</P_14_1><P_15>123.00</P_15><Adnotacje><P_16>2</P_16><P_17>2</P_17><P_18>2</P_18></Adnotacje><RodzajFaktury>VAT</RodzajFaktury>
            <FaWiersz><NrWierszaFa>1</NrWierszaFa><P_7>Usługa</P_7><P_8A>szt.</P_8A><P_8B>1</P_8B><P_9A>100.00</P_9A><P_11>100.00</P_11><P_12>23</P_12></FaWiersz></Fa>
        </Faktura>
        """;

    /// <summary>Stores the NIP and token as the settings do and sends the invoices to the KSeF stand-in; returns them as grid rows.</summary>
    static async Task<List<InvoiceSummaryWrapper>> Send(IServiceProvider provider, params string[] numbers)
    {
        provider.GetRequiredService<CredentialService>().SaveCredentials(Nip, Token, null);
        // Credentials are saved before the token cache is cleared, so the sends below sign in with
        // this NIP.
        await provider.GetRequiredService<KsefTokenService>().ClearTokens();
        var rows = new List<InvoiceSummaryWrapper>();
        foreach (var number in numbers)
        {
            var sent = await provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().SendInvoice(Nip, AuthRequest.FromToken(Token), Encoding.UTF8.GetBytes(InvoiceXml(number)));
            Assert.True(sent.IsSuccess, sent.message);
            // Each row carries only the KSeF number, the invoice number and the current time.
            rows.Add(new InvoiceSummaryWrapper(new InvoiceSummary { KsefNumber = sent.KsefInvoiceNumber!, InvoiceNumber = number, InvoicingDate = DateTimeOffset.Now }));
        }
        return rows;
    }

    /// <summary>
    /// ActivatorUtilities builds the view model, filling its constructor arguments from the
    /// provider.
    /// </summary>
    static InvoiceActionsViewModel Actions(IServiceProvider provider) => ActivatorUtilities.CreateInstance<InvoiceActionsViewModel>(provider);

    // Preview and save as PDF both render through GenerateInvoicePdf; preview then shell-opens the cached file.
    [Fact]
    public async Task InvoicePdfIsRenderedIntoTheCacheOnce()
    {
        using var provider = LocalServer.Services();
        var row = (await Send(provider, "FV/PDF/1")).Single();
        var ksef = provider.GetRequiredService<KsefService>();

        // The PDF is written under the path FileService gives for that KSeF number.
        var path = await ksef.GetInvoicePdfPath(row.Invoice.KsefNumber);

        Assert.Equal(provider.GetRequiredService<FileService>().InvoicePdfPath(row.Invoice.KsefNumber), path);
        Assert.Equal(1, PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount);
        // A second call returns the same path and leaves the write time unchanged, so the cached
        // file is reused rather than rendered again.
        var written = File.GetLastWriteTimeUtc(path);
        Assert.Equal(path, await ksef.GetInvoicePdfPath(row.Invoice.KsefNumber));
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
    }

    [Fact]
    public async Task TwoSelectedInvoicesPrintAsOneMergedDocument()
    {
        using var provider = LocalServer.Services();
        var rows = await Send(provider, "FV/DRUK/1", "FV/DRUK/2");
        // The print spool folder is taken from the environment, and the merged file is expected
        // there.
        var spool = Environment.GetEnvironmentVariable("PRIDEDOR_PRINT_SPOOL")!;

        await Actions(provider).PrintInvoiceCommand.ExecuteAsync(rows);

        // Two selected invoices give a single Combined_ file of two pages.
        var printed = Assert.Single(Directory.GetFiles(spool, "Combined_*.pdf"));
        Assert.Equal(2, PdfReader.Open(printed, PdfDocumentOpenMode.Import).PageCount);
        // No copy of the merged file stays in the app data folder.
        Assert.False(File.Exists(Path.Combine(provider.GetRequiredService<FileService>().AppDataPath, Path.GetFileName(printed))));
    }

    // The receipt is looked up and fetched before the save dialog; without a window the dialog itself can't open.
    [Fact]
    public async Task UpoIsFoundThroughTheSendingSession()
    {
        using var provider = LocalServer.Services();
        var row = (await Send(provider, "FV/UPO/1")).Single();
        var ksef = provider.GetRequiredService<KsefService>();

        // With no window, SaveInvoicesUpoToPdf fails at the save dialog, which it reaches only
        // after the UPO has been fetched.
        var noDialog = await Assert.ThrowsAsync<Exception>(() => ksef.SaveInvoicesUpoToPdf([row.Invoice]));

        Assert.Equal("Failed to get top level while saving file", noDialog.Message);
        // The fetched UPO is left in the temp folder as UPO_ followed by the KSeF number and .xml,
        // and it names the invoice's KSeF number.
        var upo = File.ReadAllText(Path.Combine(provider.GetRequiredService<FileService>().AppDataTempPath, $"UPO_{row.Invoice.KsefNumber}.xml"));
        Assert.Contains($"<NumerKSeFDokumentu>{row.Invoice.KsefNumber}</NumerKSeFDokumentu>", upo);
    }

    [Fact]
    public async Task UpoOfAnInvoiceInNoSessionIsReported()
    {
        using var provider = LocalServer.Services();
        // Sending no invoices still saves the credentials and clears the tokens, so the lookup
        // runs signed in.
        await Send(provider);
        // A KSeF number in the expected form that no sending session contains.
        var unknown = new InvoiceSummary { KsefNumber = $"{Nip}-20260305-000000000000-00", InvoicingDate = DateTimeOffset.Now };

        var error = await Assert.ThrowsAsync<Exception>(() => provider.GetRequiredService<KsefService>().SaveInvoicesUpoToPdf([unknown]));

        Assert.Equal($"Nie znaleziono sesji wysyłki KSeF z UPO dla faktury {unknown.KsefNumber}.", error.Message);
    }

    [Fact]
    public async Task LibraryRendersPdfWithTheToolBesideTheProgram()
    {
        using var provider = LocalServer.Services();
        var input = Path.Combine(TestEnvironment.Root, "library-invoice.xml");
        File.WriteAllText(input, InvoiceXml("FV/LIB/1"));
        var output = Path.ChangeExtension(input, ".pdf");

        // GeneratePdf turns an FA(3) file on disk into a PDF at the output path.
        await provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().GeneratePdf(input, output);

        Assert.Equal(1, PdfReader.Open(output, PdfDocumentOpenMode.Import).PageCount);
        // A file the tool can't read fails even though the earlier PDF is still at the output path.
        await Assert.ThrowsAsync<Exception>(() => provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().GeneratePdf(Path.Combine(TestEnvironment.Root, "brak.xml"), output));
    }

    [Fact]
    public void FileTokenIsBase64UrlSha256WithoutPadding()
    {
        // SHA-256("abc") in base64 is ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=
        Assert.Equal("ungWv48Bz-pBQUDeXa4iI7ADYaOWF3qctBD_YfIAFa0", KsefService.ComputeFileToken("abc"));
    }

    [Fact]
    public void KsefLinkNeedsSellerNipIssueDateAndToken()
    {
        using var provider = LocalServer.Services();
        var ksef = provider.GetRequiredService<KsefService>();

        // The date part is the P_1 issue date, written as dd-MM-yyyy.
        Assert.Equal($"https://qr.ksef.mf.gov.pl/invoice/{Nip}/05-03-2026/tok", ksef.BuildKsefLink("tok", InvoiceXml("FV/QR/1")));
        // With an empty seller NIP the whole link is empty, not partly built.
        Assert.Equal("", ksef.BuildKsefLink("tok", InvoiceXml("FV/QR/1", sellerNip: "")));
    }
}
