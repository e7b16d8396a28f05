/*
 * Wraps an invoice summary for display, adding a paid flag stored through InvoiceInfoService,
 * state flags from an optional locally sent record, and a sort key built from the invoice number.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using KSeF.Client.Core.Models.Invoices;
using Pridedor.Services;
using System;
using System.Text.RegularExpressions;

namespace Pridedor.Models;

public class InvoiceSummaryWrapper : ObservableObject
{
    private readonly InvoiceInfoService _paymentService;
    private bool _isPaid;

    public InvoiceSummary Invoice { get; }
    
    public SentInvoiceRecord? SentRecord { get; init; }
    public bool IsSentLocally => SentRecord != null;
    /// <summary>
    /// Also true when SentRecord is null, because null matches neither excluded state.
    /// </summary>
    public bool IsAccepted => SentRecord?.State is not SentInvoiceState.Processing and not SentInvoiceState.Rejected;
    public bool IsRejected => SentRecord?.State == SentInvoiceState.Rejected;
    public bool IsProcessing => SentRecord?.State == SentInvoiceState.Processing;
    public string? RejectionReason => IsRejected ? SentRecord?.Message : null;

    public bool IsPaid
    {
        get => _isPaid;
        set
        {
            // The service is written only on an actual change; the constructor sets the field
            // directly, so loading the stored value never writes it back.
            if (SetProperty(ref _isPaid, value))
            {
                _paymentService?.SetPaid(Invoice.KsefNumber, value);
            }
        }
    }

    public InvoiceSummaryWrapper(InvoiceSummary invoice, InvoiceInfoService? paymentService = null)
    {
        Invoice = invoice;
        _paymentService = paymentService!;
        
        _isPaid = paymentService?.IsPaid(invoice.KsefNumber) ?? false;
    }

    public string SortKey
    {
        get
        {
            string? rawNumber = Invoice.InvoiceNumber;
            if (string.IsNullOrWhiteSpace(rawNumber)) return string.Empty;
        
            // Keeps only digits and slashes, so "FV 12/03/2024" becomes "12/03/2024".
            string cleanStr = Regex.Replace(rawNumber.Trim(), @"[^\d/]", "");

            // Example: "12/03/2024" gives "2024" + "03" + "00012" = "20240300012", ordering by
            // year, month, then number.
            var fullDateMatch = Regex.Match(cleanStr, @"(\d{1,5})/(\d{2})/(\d{4})");
            if (fullDateMatch.Success)
            {
                string nrDokumentu = fullDateMatch.Groups[1].Value.PadLeft(5, '0');
                string mm = fullDateMatch.Groups[2].Value;
                string rrrr = fullDateMatch.Groups[3].Value;
            
                return $"{rrrr}{mm}{nrDokumentu}";
            }

            // Example: "7/2024" gives "20240000007"; month 00 sorts it before same-year monthly
            // numbers.
            var shortMatch = Regex.Match(cleanStr, @"(\d{1,5})/(\d{4})");
            if (shortMatch.Success)
            {
                string nrDokumentu = shortMatch.Groups[1].Value.PadLeft(5, '0');
                string rrrr = shortMatch.Groups[2].Value;
            
                return $"{rrrr}00{nrDokumentu}";
            }
        
            // This fallback has eight digits, unlike the eleven-digit keys above.
            return $"{Invoice.IssueDate:yyyyMMdd}";
        }
    }
}
