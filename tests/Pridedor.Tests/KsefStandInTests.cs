/*
 * Checks the program's KSeF client path from end to end against the test services: a token is
 * exchanged for an access token, an invoice is written as FA(3) XML, sent and downloaded again, an
 * invoice with a missing element is refused, and the metadata list is read from both the seller's
 * and the buyer's side. Each test draws fresh NIPs from MainWindowJobTests.NewNip. It builds its
 * services with that class's Provider, which saves the NIP with the shared token and clears cached
 * tokens, so one test's invoices never show up in another test's lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models.Invoices;
using KSeFLibrary.Core;
using Microsoft.Extensions.DependencyInjection;
using Pridedor.Invoices;
using Pridedor.Models;
using Pridedor.Services;
using Xunit;
using static Pridedor.Tests.MainWindowJobTests;

namespace Pridedor.Tests;

/// <summary>The KSeF stand-in as the program's own classes reach it: sign-in, sending, listing and download.</summary>
public class KsefStandInTests
{
    /// <summary>
    /// Subject1 is the seller's side of the query. The range comes from
    /// DateUtils.GetCurrentMonthRange, and the tests rely on invoices sent now falling inside it.
    /// </summary>
    static readonly InvoiceQueryFilters ThisMonthAsSeller = new() { SubjectType = InvoiceSubjectType.Subject1, DateRange = DateUtils.GetCurrentMonthRange().ToDateRange() };

    /// <summary>
    /// Goes through KsefQueryService rather than the raw client, so the program's own token
    /// handling is used. Only the subject side varies; the month range is reused.
    /// </summary>
    static Task<ICollection<InvoiceSummary>> List(IServiceProvider provider, InvoiceSubjectType subject)
        => provider.GetRequiredService<KsefQueryService>().GetInvoiceMetadata(new InvoiceQueryFilters { SubjectType = subject, DateRange = ThisMonthAsSeller.DateRange });

    [Fact]
    public async Task TokenSignInIsAcceptedAndAnUnknownAccessTokenIsRefused()
    {
        using var provider = await Provider(NewNip());
        var accessToken = await provider.GetRequiredService<KsefTokenService>().GetAccessToken();
        var client = provider.GetRequiredService<IKSeFClient>();

        // A fresh seller NIP has sent nothing yet, so an accepted token yields an empty list
        // rather than an error.
        Assert.Empty((await client.QueryInvoiceMetadataAsync(ThisMonthAsSeller, accessToken, 0, 10, SortOrder.Asc)).Invoices);
        // Any token the sign-in did not issue must surface as a KsefApiException carrying HTTP
        // 401.
        var refused = await Assert.ThrowsAsync<KsefApiException>(() => client.QueryInvoiceMetadataAsync(ThisMonthAsSeller, "unknown", 0, 10, SortOrder.Asc));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task SentInvoiceIsAcceptedUnderAKsefNumberAndDownloadedExactlyAsSent()
    {
        var seller = NewNip();
        using var provider = await Provider(seller);
        // The XML string is kept so the download can be compared with it character for character.
        var xml = Encoding.UTF8.GetString(Fa3XmlWriter.ToXmlBytes(NewInvoice(seller, NewNip(), "FV/D/1")));

        // The bytes go out with a UTF-8 byte order mark in front, yet the download is still
        // expected to equal the XML without it.
        var sent = await provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().SendInvoice(seller, AuthRequest.FromToken(Token),
            [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(xml)]);

        Assert.True(sent.IsSuccess, sent.message);
        // The expected KSeF number is the seller NIP, today's UTC date as yyyyMMdd, then twelve
        // and two uppercase hex digits, all joined by hyphens.
        Assert.Matches($"^{seller}-{DateTime.UtcNow:yyyyMMdd}-[0-9A-F]{{12}}-[0-9A-F]{{2}}$", sent.KsefInvoiceNumber);
        Assert.Equal(xml, await provider.GetRequiredService<KsefService>().GetInvoiceXml(sent.KsefInvoiceNumber!));
    }

    [Fact]
    public async Task InvoiceWithoutANumberIsRejectedWithTheReason()
    {
        var seller = NewNip();
        using var provider = await Provider(seller);
        var document = XDocument.Parse(Encoding.UTF8.GetString(Fa3XmlWriter.ToXmlBytes(NewInvoice(seller, NewNip(), "FV/X/1"))));
        // Removing P_2, the element that holds the invoice number, makes the send fail.
        document.Descendants().Single(e => e.Name.LocalName == "P_2").Remove();

        var result = await provider.GetRequiredService<KSeFLibrary.KSeFLibrary>().SendInvoice(seller, AuthRequest.FromToken(Token), Fa3XmlWriter.ToXmlBytes(document));

        // The rejection comes back as a result with status 450 and the Polish reason text, not as
        // an exception.
        Assert.Equal((false, 450, "Brak numeru faktury (Fa/P_2)."), (result.IsSuccess, result.statusCode, result.message));
    }

    [Fact]
    public async Task InvoiceIsListedAsTheSellersSaleAndTheBuyersPurchase()
    {
        string seller = NewNip(), buyer = NewNip();
        using var sellerSide = await Provider(seller);
        var sent = await Send(sellerSide, seller, buyer, "FV/L/1");
        Assert.Equal(sent.KsefInvoiceNumber, Assert.Single(await List(sellerSide, InvoiceSubjectType.Subject1)).KsefNumber);

        // Signed in as the buyer only now: the program keeps one token cache, as after a NIP change in the settings.
        using var buyerSide = await Provider(buyer);
        // Subject2 is the buyer's side. The same invoice must appear there with its invoice
        // number, its seller NIP and the gross amount of 123 from NewInvoice.
        var purchase = Assert.Single(await List(buyerSide, InvoiceSubjectType.Subject2));
        Assert.Equal((sent.KsefInvoiceNumber, "FV/L/1", seller, 123m), (purchase.KsefNumber, purchase.InvoiceNumber, purchase.Seller.Nip, purchase.GrossAmount));
        // Under the buyer's NIP the seller-side list is empty, so listings are split by role, not
        // merely by involvement.
        Assert.Empty(await List(buyerSide, InvoiceSubjectType.Subject1));
    }
}
