/*
 * Message types: four empty signal classes, plus two records carrying a sent-invoice record or an
 * Id.
 */
using KSeF.Client.Core.Models.Invoices;

namespace Pridedor.Models;

public class RefreshDataMessage { }
public class LicenseChangedMessage { } 
public class CloseSettingsWindowMessage { }

public class ResizeColumnMessage { }

public record SentInvoiceChangedMessage(SentInvoiceRecord Record);

public record SentInvoiceRemovedMessage(string Id);
