/*
 * Simulates sending an invoice to KSeF using fixed delays instead of a network call. SendAsync
 * reports Sending, waits, reports PendingStatus, and waits again. It then ends in Rejected or
 * Accepted depending on SimulateFailure, and on success returns a generated number built from the
 * seller's NIP.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceRenderer.Models;
using KSeFLibrary.Core.Invoices.Models;

namespace Pridedor.Services;

/// <summary>
/// Fałszywa wysyłka KSeF — postępy symulowane na timerach.
/// </summary>
[Obsolete]
public class MockInvoiceSendService : IInvoiceSendService
{
    public bool SimulateFailure { get; set; } = false;

    /// <summary>
    /// The simulated run takes 21 seconds in total: 7 after Sending and 14 after PendingStatus.
    /// </summary>
    private static readonly TimeSpan SendingDuration = TimeSpan.FromSeconds(7);
    private static readonly TimeSpan ProcessingDuration = TimeSpan.FromSeconds(14);

    public async Task<InvoiceSendResult> SendAsync(Invoice invoice,
    IProgress<InvoiceSendStatus>? progress = null, CancellationToken cancellationToken = default
    )
    {
        progress?.Report(InvoiceSendStatus.Sending);

        Console.WriteLine("Sending invoice");
        // Cancelling the token makes Task.Delay throw OperationCanceledException, so no Rejected
        // or Accepted report is made.
        await Task.Delay(SendingDuration, cancellationToken);
        progress?.Report(InvoiceSendStatus.PendingStatus);

        Console.WriteLine("Processing");
        await Task.Delay(ProcessingDuration, cancellationToken);

        // Failure is decided only after both delays, so progress still passes through Sending
        // and PendingStatus first.
        if (SimulateFailure)
        {
            progress?.Report(InvoiceSendStatus.Rejected);
            return InvoiceSendResult.Failure("KSeF odrzucił fakturę (symulacja błędu).");
        }

        Console.WriteLine("Accepted");
        progress?.Report(InvoiceSendStatus.Accepted);
        return InvoiceSendResult.Success(GenerateKsefNumber(invoice));
    }

    private static string GenerateKsefNumber(Invoice invoice)
    {
        // A blank NIP falls back to a fixed ten-character prefix. The result joins four parts with
        // dashes: the NIP, the local date as yyyyMMdd, 12 uppercase hex characters from a new
        // GUID, and two hex digits from 00 to FF.
        var sellerNip = string.IsNullOrWhiteSpace(invoice.Seller.NIP) ? "0000000000" : invoice.Seller.NIP.Trim();
        var datePart = DateTime.Now.ToString("yyyyMMdd");
        var entropy = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        var suffix = Random.Shared.Next(0, 256).ToString("X2");
        return $"{sellerNip}-{datePart}-{entropy}-{suffix}";
    }
}
