/*
 * Drives the main window's view models against invoices sent through KSeFLibrary, with a fresh NIP
 * pair in each test to keep data apart. Provider saves the NIP and token the way the settings
 * window does and clears cached tokens. Send and SendLeftProcessing put invoices on the KSeF side
 * before StartList runs the same initialisation as start-up. List modes are switched by setting
 * ModeIndex and awaiting the load command, while the date tests work only on the view model's date
 * frame. NewNip, Token, Provider, NewInvoice and Send are internal so that KsefStandInTests can
 * reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Invoices.Models;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Models;
using Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Services;
using Pridedor.ViewModels;
using Xunit;
using Header = InvoiceRenderer.Models.Header;
using Invoice = InvoiceRenderer.Models.Invoice;

namespace Pridedor.Tests;

/// <summary>
/// Jobs J1–J3 and J11 and the start-up status refresh through the main window's view models, on
/// invoices sent to the KSeF stand-in; and the date-range rules of the list.
/// </summary>
public class MainWindowJobTests
{
    /// <summary>
    /// Saved with every NIP and offered again on each send, so sign-in always uses this same value.
    /// </summary>
    internal const string Token = "token-h4";

    /// <summary>
    /// A random ten-digit number from 1 000 000 000 up to 9 999 999 999. The upper bound is
    /// excluded, so an eleventh digit never appears. The number is not checked as a valid NIP.
    /// </summary>
    internal static string NewNip() => Random.Shared.NextInt64(1_000_000_000, 10_000_000_000).ToString();

    /// <summary>The program's services with the NIP and token stored as the settings window stores them.</summary>
    internal static async Task<ServiceProvider> Provider(string? nip)
    {
        var provider = LocalServer.Services();
        // With no NIP no token is saved either; this gives the unlicensed start the date-range
        // tests rely on.
        provider.GetRequiredService<CredentialService>().SaveCredentials(nip, nip is null ? null : Token, null);
        // Clearing the token cache after saving makes the next call sign in with the new NIP
        // instead of reusing a token cached for an earlier one.
        await provider.GetRequiredService<KsefTokenService>().ClearTokens();
        return provider;
    }

    internal static Invoice NewInvoice(string sellerNip, string buyerNip, string number)
    {
        var rate = new VatRate { Type = VatRateType.Numeric, Rate = 23 };
        var body = new InvoiceBody
        {
            Currency = "PLN", Type = InvoiceType.Standard, Number = number, IssueDate = DateTime.Today, SaleDate = DateTime.Today,
            TotalNet = 100m, TotalVat = 23m, TotalGross = 123m
        };
        // One line of 1 × 100 net at 23% gives the 100/23/123 totals. Both dates are today, so
        // lists that include today show the invoice.
        body.Lines.Add(new InvoiceLine { LineNumber = 1, Name = "Usługa", Unit = "szt", Quantity = 1, PriceBase = PriceCalculation.Net, UnitPrice = 100m, VatRate = rate });
        body.VatSummaries.Add(new VatSummary { VatRate = rate, Net = 100m, Vat = 23m });
        return new Invoice
        {
            Header = new Header { CreatedAt = DateTime.Now },
            Seller = new Party { NIP = sellerNip, Name = "Firma " + sellerNip, AddressLine = "ul. Prosta 1, Warszawa" },
            Buyer = new Party { NIP = buyerNip, Name = "Firma " + buyerNip, AddressLine = "ul. Krótka 2, Gdańsk" },
            Body = body
        };
    }

    /// <summary>
    /// Fails the test at once with KSeF's message if the send is not accepted, so later asserts
    /// never run without a KSeF number.
    /// </summary>
    internal static async Task<InvoiceResultStatus> Send(IServiceProvider provider, string sellerNip, string buyerNip, string number)
    {
        var sent = await provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().SendInvoice(sellerNip, AuthRequest.FromToken(Token), NewInvoice(sellerNip, buyerNip, number));
        Assert.True(sent.IsSuccess, sent.message);
        return sent;
    }

    /// <summary>
    /// Sent as the new-invoice window sends, its progress stored as SendInvoiceViewModel stores it,
    /// but the status poll ends before KSeF's answer, so the record stays processing.
    /// </summary>
    static async Task<string> SendLeftProcessing(IServiceProvider provider, string sessionNip, Invoice invoice)
    {
        var store = provider.GetRequiredService<SentInvoiceStore>();
        var draft = new SentInvoiceDraft { Buyer = invoice.Buyer, IssueDate = invoice.Body.IssueDate };
        string? id = null;
        // Each progress report is applied to the store as SendInvoiceViewModel does. A final
        // Accepted or Rejected is rewritten to PendingStatusFailed, which leaves the record
        // processing with no outcome. Whenever Apply returns a record its id replaces the previous
        // one; a null result keeps the earlier id.
        await provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().SendInvoice(sessionNip, AuthRequest.FromToken(Token), invoice,
            new SyncProgress<InvoiceSendProgress>(p => id = store.Apply(p.Status is InvoiceSendStatus.Accepted or InvoiceSendStatus.Rejected
                ? p with { Status = InvoiceSendStatus.PendingStatusFailed } : p, invoice, draft)?.Id ?? id));
        // The refresh test compares this id with the InvoiceReferenceNumber of pending records, so
        // the store's record id is that reference.
        return id!;
    }

    /// <summary>The main window's view model as the start-up builds and initialises it.</summary>
    static async Task<InvoiceListViewModel> StartList(IServiceProvider provider)
    {
        // Resolved and initialised as at start-up, which loads the first list before the list view
        // model is returned.
        var main = provider.GetRequiredService<MainWindowViewModel>();
        await main.Initialize();
        return main.InvoiceList;
    }

    static async Task SwitchMode(InvoiceListViewModel list, int modeIndex)
    {
        // Setting ModeIndex starts a load, and awaiting ExecutionTask lets the assertions see the
        // finished list. In these tests mode 0 is purchases and mode 1 is sales.
        list.ModeIndex = modeIndex;
        await list.LoadInvoicesCommand.ExecutionTask!;
    }

    // Sale lists also show locally stored sends of other tests, so rows are picked by seller.
    static string[] Numbers(InvoiceListViewModel list, string sellerNip)
        => list.Invoices.Where(r => r.Invoice.Seller?.Nip == sellerNip).Select(r => r.Invoice.InvoiceNumber).ToArray();

    /// <summary>
    /// Compares dates only, ignoring any time of day.
    /// </summary>
    static (DateTime, DateTime) Dates(InvoiceListViewModel list) => (list.SelectedDateFrame.From.Date, list.SelectedDateFrame.To.Date);

    [Fact]
    public async Task PurchasesAndSalesAreListedAndOnlyARefreshFetchesNewOnes()
    {
        string me = NewNip(), other = NewNip();
        var provider = await Provider(me);
        // One purchase (the other NIP sells to me) and one sale, both sent before the list starts.
        await Send(provider, other, me, "ZK/1");
        await Send(provider, me, other, "FV/1");

        var list = await StartList(provider);
        Assert.Equal(["ZK/1"], Numbers(list, other));
        // The PLN gross total covers only the single purchase, 123.
        Assert.Equal(123m, list.TotalGrossPLN);
        await SwitchMode(list, 1);
        Assert.Equal(["FV/1"], Numbers(list, me));

        await Send(provider, me, other, "FV/2");
        // Switching away and back reuses what was already loaded, so FV/2 stays hidden until the
        // forced reload.
        await SwitchMode(list, 0);
        await SwitchMode(list, 1);
        Assert.Equal(["FV/1"], Numbers(list, me));
        await list.ForceLoadInvoicesCommand.ExecuteAsync(null);
        Assert.Equal(["FV/1", "FV/2"], Numbers(list, me));
    }

    [Fact]
    public async Task CounterpartyFilterNarrowsTheListAndClearingItShowsAll()
    {
        string me = NewNip(), first = NewNip(), second = NewNip();
        var provider = await Provider(me);
        await Send(provider, first, me, "A/1");
        await Send(provider, second, me, "B/1");
        await Send(provider, first, me, "A/2");
        var list = await StartList(provider);

        // Options show the NIP with a "Nip: " prefix, so the option is found by that text.
        list.SelectedSeller = list.SellerOptions.Single(o => o.Nip == "Nip: " + first);
        // Selecting a seller filters the list at once, with no reload call.
        Assert.Equal(["A/1", "A/2"], list.Invoices.Select(r => r.Invoice.InvoiceNumber));
        list.SelectedSeller = null;
        // Clearing the filter brings back all three rows.
        Assert.Equal(3, list.InvoiceCount);
    }

    [Fact]
    public async Task PaidMarkIsKeptForTheNextStart()
    {
        string me = NewNip(), other = NewNip();
        var provider = await Provider(me);
        await Send(provider, other, me, "ZK/P/1");

        var row = (await StartList(provider)).Invoices.Single();
        Assert.False(row.IsPaid);
        // Setting IsPaid alone is enough to store the mark. The second start builds new services
        // for the same NIP and must see it.
        row.IsPaid = true;

        Assert.True((await StartList(await Provider(me))).Invoices.Single().IsPaid);
    }

    [Fact]
    public async Task StartUpRefreshTurnsProcessingRecordsIntoAcceptedAndRejected()
    {
        string me = NewNip(), other = NewNip();
        var provider = await Provider(me);
        var store = provider.GetRequiredService<SentInvoiceStore>();
        var accepted = await SendLeftProcessing(provider, me, NewInvoice(me, other, "FV/R/1"));
        // This invoice names the other NIP as seller but is sent in my session, so KSeF refuses
        // it. Both sends leave processing records behind.
        var rejected = await SendLeftProcessing(provider, me, NewInvoice(other, me, "FV/R/2"));
        // A subset check, because the store may also hold pending records from other tests.
        Assert.Subset(store.GetPendingInvoices().Select(s => s.InvoiceReferenceNumber).ToHashSet(), new HashSet<string> { accepted, rejected });

        // The start-up refresh asks KSeF for the outcome of the pending records and writes the
        // accepted or rejected state into the store.
        await provider.GetRequiredService<KsefQueryService>().RefreshDatabaseInvoices();

        var records = store.GetAll();
        var acceptedRecord = records.Single(r => r.Id == accepted);
        Assert.Equal(SentInvoiceState.Accepted, acceptedRecord.State);
        Assert.StartsWith(me + "-", acceptedRecord.KsefNumber);
        var rejectedRecord = records.Single(r => r.Id == rejected);
        Assert.Equal((SentInvoiceState.Rejected, $"Faktura odrzucona: NIP sprzedawcy {other} nie jest NIP-em sesji {me}."),
            (rejectedRecord.State, rejectedRecord.Message));
    }

    [Fact]
    public async Task SaleLoadDropsRecordsKsefReturnsAndARemovedRecordLeavesTheList()
    {
        string me = NewNip(), other = NewNip();
        var provider = await Provider(me);
        var store = provider.GetRequiredService<SentInvoiceStore>();
        var returned = await SendLeftProcessing(provider, me, NewInvoice(me, other, "FV/S/1"));
        // As in the refresh test, one send is accepted by KSeF and the other refused, but neither
        // record is refreshed before the list loads.
        var refused = await SendLeftProcessing(provider, me, NewInvoice(other, me, "FV/S/2"));

        var list = await StartList(provider);
        await SwitchMode(list, 1);
        // Loading the sale list removes the local record of an invoice KSeF now lists, so that
        // invoice appears once, as the KSeF row.
        Assert.DoesNotContain(store.GetAll(), r => r.Id == returned);
        Assert.Equal(["FV/S/1"], Numbers(list, me));
        var row = list.SentInvoices.Single(r => r.SentRecord!.Id == refused);
        // The refused record, which KSeF does not list, is still shown as a processing row after
        // the load.
        Assert.True(row.IsProcessing);

        // What InvoiceActionsViewModel.DeleteInvoice does once the removal is confirmed.
        store.Remove(row.SentRecord!.Submission.InvoiceReferenceNumber);
        // Removing the record from the store also takes its row out of SentInvoices, with no
        // reload.
        Assert.DoesNotContain(list.SentInvoices, r => r.SentRecord!.Id == refused);
    }

    [Fact]
    public async Task UnlicensedStartShowsTheLastSevenDaysAndPresetsSetWholeMonths()
    {
        // With no NIP stored the start is unlicensed, and the list begins with its unlicensed
        // defaults.
        var provider = await Provider(null);
        var main = provider.GetRequiredService<MainWindowViewModel>();
        var list = main.InvoiceList;
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);

        Assert.False(main.isLicensed);
        Assert.Equal((today.AddDays(-7), today), Dates(list));
        // Index 2 is the custom range; the assertions below show 0 selects the previous month and
        // 1 the current month up to today.
        Assert.Equal(2, list.TimeFrameIndex);
        list.TimeFrameIndex = 0;
        Assert.Equal((monthStart.AddMonths(-1), monthStart.AddDays(-1)), Dates(list));
        // Choosing a preset is also saved to the config.
        Assert.Equal(TimeFrameType.PreviousMonth, provider.GetRequiredService<ConfigService>().Config.TimeFrame);
        list.TimeFrameIndex = 1;
        Assert.Equal((monthStart, today), Dates(list));
    }

    [Fact]
    public async Task CustomDatesAreCutToThreeMonthsAndNeverLieInTheFuture()
    {
        var list = (await Provider(null)).GetRequiredService<MainWindowViewModel>().InvoiceList;
        var today = DateTime.Today;
        list.TimeFrameIndex = 1;

        // A From date five months back pushes To to three months after it, and the preset switches
        // to custom.
        list.SelectedDateFrame.From = today.AddMonths(-5);
        Assert.Equal((today.AddMonths(-5), today.AddMonths(-5).AddMonths(3)), Dates(list));
        Assert.Equal(2, list.TimeFrameIndex);
        // A To date in the future is cut back to today, and From is pulled up to three months
        // before it.
        list.SelectedDateFrame.To = today.AddDays(10);
        Assert.Equal((today.AddMonths(-3), today), Dates(list));
    }
}
