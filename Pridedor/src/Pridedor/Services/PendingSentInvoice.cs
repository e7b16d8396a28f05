/*
 * Reads invoice metadata from KSeF and reconciles it with a local store of invoices this app
 * submitted. GetInvoiceMetadata pages through query results and, for Subject1 queries, deletes
 * store records that KSeF now returns. RefreshDatabaseInvoices polls pending submissions and
 * writes accepted or rejected outcomes to the store. GetPendingSentInvoices lists stored
 * submissions in a date window that are absent from a fetched list. IsSameInvoice is the matching
 * rule all of these share.
 */
namespace Pridedor.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Extensions;
using KSeFLibrary.Core;
using KSeFLibrary.Services;
using Microsoft.Extensions.Logging;
using Models;

/// <summary>
/// Pairs a stored submission with its summary form so it can be listed next to invoices fetched
/// from KSeF.
/// </summary>
public record PendingSentInvoice(InvoiceSummary Summary, SentInvoiceRecord Record);

public class KsefQueryService
{
    /// <summary>
    /// Codes that RefreshDatabaseInvoices treats as still in progress; records with them stay
    /// pending.
    /// </summary>
    private const int StatusProcessing = 100;
    private const int StatusProcessingInProgress = 150;

    private readonly KsefTokenService _ksefTokenService;
    private readonly IKSeFClient _ksefClient;
    private readonly SentInvoiceStore _sentInvoiceStore;
    private readonly KSeFService _ksefService;
    private readonly ILogger<KsefQueryService> _logger;

    public KsefQueryService(IKSeFClient ksefClient, KsefTokenService ksefTokenService,
        SentInvoiceStore sentInvoiceStore, ILogger<KsefQueryService> logger, KSeFService ksefService)
    {
        _ksefClient = ksefClient ?? throw new ArgumentNullException(nameof(ksefClient));
        _ksefTokenService = ksefTokenService ?? throw new ArgumentNullException(nameof(ksefTokenService));
        _sentInvoiceStore = sentInvoiceStore ?? throw new ArgumentNullException(nameof(sentInvoiceStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _ksefService = ksefService ?? throw new ArgumentNullException(nameof(ksefService));
    }

    /// <summary>
    /// Exceptions from the token service or the query reach the caller; only the store cleanup
    /// swallows its errors.
    /// </summary>
    public async Task<ICollection<InvoiceSummary>> GetInvoiceMetadata(InvoiceQueryFilters filters, CancellationToken cancellationToken = default)
    {
        var allInvoices = new List<InvoiceSummary>();
        int pageOffset = 0;
        PagedInvoiceResponse page;

        // Paginated query — gathers all invoices across pages into a single list.
        do
        {
            // A token is requested for every page. The loop ends when a page reports no more
            // results, so an empty first page ends it after one request.
            var accessToken = await _ksefTokenService.GetAccessToken();
            page = await _ksefClient.QueryInvoiceMetadataAsync(
                filters: filters,
                accessToken: accessToken,
                pageOffset: pageOffset,
                pageSize: 250,
                sortOrder: SortOrder.Asc,
                cancellationToken);

            allInvoices.AddRange(page.Invoices);
            // The offset counts pages rather than records, advancing by one per page of up to 250.
            pageOffset++;
        }
        while (page.HasMore);

        if (filters.SubjectType == InvoiceSubjectType.Subject1)
        {
            RemoveSentInvoicesReturnedByKsef(allInvoices);
        }
        
        return allInvoices;
    }

    public async Task RefreshDatabaseInvoices()
    {
        var pending = _sentInvoiceStore.GetPendingInvoices();
        if (pending.Count == 0) return;

        // One token serves every status request in this pass.
        var accessToken = await _ksefTokenService.GetAccessToken();

        foreach (var submission in pending)
        {
            try
            {
                var result = await _ksefClient.GetSessionInvoiceAsync(
                    submission.SessionReferenceNumber, submission.InvoiceReferenceNumber, accessToken);

                // Code 200 marks the record Accepted with the returned KSeF number. A missing
                // status or code 100 or 150 yields null and leaves it pending. Any other code
                // marks it Rejected with the status description; the null-forgiving operator holds
                // because a null Status takes the null branch.
                KSeFLibrary.Core.Invoices.Models.InvoiceSendProgress? progress = result.Status?.Code switch
                {
                    200 => new(KSeFLibrary.Core.Invoices.Models.InvoiceSendStatus.Accepted,
                               submission, result.KsefNumber),
                    null or
                    StatusProcessing or
                    StatusProcessingInProgress => null,  // nadal przetwarzane
                    _ => new(KSeFLibrary.Core.Invoices.Models.InvoiceSendStatus.Rejected,
                               submission, Message: result.Status!.Description)
                };

                if (progress is not null)
                {
                    _sentInvoiceStore.Apply(progress);
                }
            }
            catch (Exception ex)
            {
                // A failure for one submission is logged and the loop continues with the rest.
                _logger.LogWarning(ex, "Could not refresh status of sent invoice {id}", submission.InvoiceReferenceNumber);
            }
        }
    }
    
    public IReadOnlyList<PendingSentInvoice> GetPendingSentInvoices(
        IEnumerable<InvoiceSummary> ksefInvoices,
        DateFrame dateFrame
    )
    {
        var storedRecords = _sentInvoiceStore.GetAll();
        if (storedRecords.Count == 0)
            return [];

        var fetched = ksefInvoices.ToList();
        var from = dateFrame.From.Date;
        var to = dateFrame.To.Date;

        return storedRecords
            .Where(record =>
            {
                // SubmittedAt is converted to local time before taking the date, and both window
                // ends are inclusive days. Results come newest first.
                var d = record.SubmittedAt.ToLocalTime().Date;
                return d >= from && d <= to;
            })
            .Where(record => !fetched.Any(
                invoice => IsSameInvoice(record, invoice)))
            .OrderByDescending(record => record.SubmittedAt)
            .Select(record => new PendingSentInvoice(record.ToInvoiceSummary(), record))
            .ToList();
    }

    private void RemoveSentInvoicesReturnedByKsef(IReadOnlyCollection<InvoiceSummary> ksefInvoices)
    {
        try
        {
            // Matches are collected into a list before any Remove call, so the store is not
            // changed while the query still reads it.
            var returnedSentInvoices = _sentInvoiceStore.GetAll()
                .Where(record => ksefInvoices.Any(invoice => IsSameInvoice(record, invoice)))
                .ToList();

            foreach (var record in returnedSentInvoices)
            {
                _sentInvoiceStore.Remove(record.Id);
            }

            if (returnedSentInvoices.Count > 0)
            {
                _logger.LogDebug("Removed {count} sent invoices returned by KSeF", returnedSentInvoices.Count);
            }
        }
        catch (Exception ex)
        {
            // Cleanup errors are logged and swallowed so GetInvoiceMetadata still returns the
            // fetched list.
            _logger.LogWarning(ex, "Could not remove sent invoices returned by KSeF from local store");
        }
    }

    private static bool IsSameInvoice(SentInvoiceRecord record, InvoiceSummary invoice)
    {
        // A record with a KSeF number matches on that number alone. Otherwise both invoice number
        // and seller NIP must match: a record with number A1 and NIP 111 matches a summary with
        // those same values. A summary with a null Seller matches only a null SellerNip.
        if (!string.IsNullOrEmpty(record.KsefNumber))
        {
            return invoice.KsefNumber == record.KsefNumber;
        }

        return invoice.InvoiceNumber == record.InvoiceNumber &&
               invoice.Seller?.Nip == record.SellerNip;
    }
}
