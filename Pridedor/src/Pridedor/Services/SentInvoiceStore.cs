/*
 * Keeps a local LiteDB list of submitted invoices, keyed by invoice reference number, and moves
 * each one between Processing, Accepted and Rejected as send progress reports arrive. Apply finds
 * the record for a report. On a first report it builds one from the invoice and draft, and drops
 * any older record for the same seller NIP and invoice number. It then maps the status, saves the
 * record and posts a change message. AddAccepted writes an already accepted record from uploaded
 * invoice data. The query methods read the collection, and Remove deletes a record and announces
 * it.
 */
using LiteDB;
using CommunityToolkit.Mvvm.Messaging;

using InvoiceRenderer.Models;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Invoices.Models;
using Pridedor.Models;

namespace Pridedor.Services;

public class SentInvoiceStore : IDisposable
{
    private readonly LiteDatabase _db;

    private const string DbFile = "sent_invoices.db";
    private readonly ILiteCollection<SentInvoiceRecord> _records;

    public SentInvoiceStore(FileService fileService)
    {
        ArgumentNullException.ThrowIfNull(fileService);

        var path = Path.Combine(fileService.AppDataPath, DbFile);
        // Shared connection mode lets more than one LiteDatabase instance open the same file.
        _db = new LiteDatabase($"Filename={path};Connection=shared");
        _records = _db.GetCollection<SentInvoiceRecord>("sent_invoices");
        // State backs the Processing lookups in GetPendingInvoices and GetProcessing.
        _records.EnsureIndex(x => x.State);
        _records.EnsureIndex(x => x.KsefNumber);
    }

    /// <summary>
    /// Each Processing record becomes a submission of its session reference and its Id, which is
    /// the invoice reference number.
    /// </summary>
    public List<InvoiceSubmission> GetPendingInvoices() =>
        _records
            .Find(x => x.State == SentInvoiceState.Processing)
            .Select(x => new InvoiceSubmission(x.SessionReferenceNumber, x.Id))
            .ToList();

    public SentInvoiceRecord? Apply(
        InvoiceSendProgress progress,
        Invoice? invoice = null,
        SentInvoiceDraft? draft = null)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // Without a submission there is no key to look up, so nothing changes.
        if (progress.Submission is not { } submission)
            return null;

        var record = _records.FindById(submission.InvoiceReferenceNumber);
        // A new record can only be built when both invoice and draft are given; otherwise an
        // unknown reference returns null.
        if (record is null && invoice is not null && draft is not null)
        {
            // Resending the same seller and invoice number replaces the earlier record instead of
            // keeping two; FindOne removes at most one match.
            var submittedDuplicate = _records.FindOne(x =>
                x.SellerNip == invoice.Seller.NIP &&
                x.InvoiceNumber == invoice.Body.Number);
            if (submittedDuplicate is not null)
                _records.Delete(submittedDuplicate.Id);

            record = Create(invoice, draft, submission.SessionReferenceNumber, submission.InvoiceReferenceNumber);
        }

        if (record is null)
            return null;

        switch (progress.Status)
        {
            case InvoiceSendStatus.Sent:
            case InvoiceSendStatus.PendingStatus:
            // Status-check failures keep the record in Processing, so it still shows up in
            // GetPendingInvoices.
            case InvoiceSendStatus.PendingStatusFailed:
                record.State = SentInvoiceState.Processing;
                record.Message = progress.Message;
                break;
            case InvoiceSendStatus.Accepted:
                record.State = SentInvoiceState.Accepted;
                record.KsefNumber = progress.KsefNumber;
                // An accepted record keeps no message from earlier attempts.
                record.Message = null;
                break;
            case InvoiceSendStatus.Rejected:
                record.State = SentInvoiceState.Rejected;
                record.Message = progress.Message;
                break;
            default:
                // Other statuses return without saving or notifying, so a record just built by
                // Create is not stored.
                return record;
        }

        record.LastUpdated = DateTime.UtcNow;
        // Upsert inserts a new record or replaces the stored one with the same Id.
        _records.Upsert(record);
        Notify(record);
        return record;
    }

    public SentInvoiceRecord? AddAccepted(InvoiceSendProgress progress, UploadedInvoice invoice)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(invoice);

        // Only an accepted report that has a submission produces a record.
        if (progress.Status != InvoiceSendStatus.Accepted || progress.Submission is not { } submission)
            return null;

        var record = new SentInvoiceRecord
        {
            Id = submission.InvoiceReferenceNumber,
            SessionReferenceNumber = submission.SessionReferenceNumber,
            InvoiceNumber = invoice.InvoiceNumber,
            SellerNip = invoice.SellerNip,
            SellerName = invoice.SellerName,
            NetAmount = invoice.NetAmount,
            VatAmount = invoice.VatAmount,
            GrossAmount = invoice.GrossAmount,
            State = SentInvoiceState.Accepted,
            KsefNumber = progress.KsefNumber,
            SubmittedAt = DateTime.UtcNow,
            LastUpdated = DateTime.UtcNow,
            Draft = new SentInvoiceDraft
            {
                IssueDate = invoice.IssueDate,
                SaleDate = invoice.IssueDate,
                Currency = invoice.Currency,
                Buyer = new Rendering.Models.InvoiceModel.Party
                {
                    NIP = invoice.BuyerIdentifier,
                    Name = invoice.BuyerName
                }
            }
        };

        // Overwrites any existing record with the same reference number.
        _records.Upsert(record);
        Notify(record);
        return record;
    }

    public IReadOnlyList<SentInvoiceRecord> GetAll() => _records.FindAll().ToList();
    public IReadOnlyList<SentInvoiceRecord> GetProcessing() =>
        _records.Find(x => x.State == SentInvoiceState.Processing).ToList();

    public void Remove(string id)
    {
        // The removal message goes out only when a record with that id existed.
        if (_records.Delete(id))
            WeakReferenceMessenger.Default.Send(new SentInvoiceRemovedMessage(id));
    }

    /// <summary>
    /// State stays at its default and LastUpdated stays unset here; Apply fills both before saving.
    /// </summary>
    private static SentInvoiceRecord Create(
        Invoice invoice,
        SentInvoiceDraft draft,
        string sessionReferenceNumber,
        string invoiceReferenceNumber) =>
        new()
        {
            Id = invoiceReferenceNumber,
            SessionReferenceNumber = sessionReferenceNumber,
            InvoiceNumber = invoice.Body.Number,
            SellerNip = invoice.Seller.NIP,
            SellerName = invoice.Seller.Name,
            NetAmount = invoice.Body.TotalNet,
            VatAmount = invoice.Body.TotalVat,
            GrossAmount = invoice.Body.TotalGross,
            SubmittedAt = DateTime.UtcNow,
            Draft = draft
        };

    /// <summary>
    /// Posting to the Avalonia UI thread makes receivers run there, after this method has already
    /// returned.
    /// </summary>
    private static void Notify(SentInvoiceRecord record) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            WeakReferenceMessenger.Default.Send(new SentInvoiceChangedMessage(record)));

    public void Dispose() => _db?.Dispose();
}
