/*
 * Marked obsolete: it sends an invoice asynchronously, returns an InvoiceSendResult, and can
 * report InvoiceSendStatus progress and honor cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InvoiceRenderer.Models;
using KSeFLibrary.Core.Invoices.Models;

namespace Pridedor.Services
{
    [Obsolete]
    public interface IInvoiceSendService
    {
        Task<InvoiceSendResult> SendAsync(
            Invoice invoice,
            IProgress<InvoiceSendStatus>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
