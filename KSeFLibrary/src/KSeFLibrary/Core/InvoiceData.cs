/*
 * Pairs a session invoice with the reference number of its session.
 */
using KSeF.Client.Core.Models.Sessions;

namespace KSeFLibrary.Core;
public record InvoiceData(SessionInvoice invoice, string sessionReferenceNumber);
