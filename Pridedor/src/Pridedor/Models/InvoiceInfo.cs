/*
 * Per-invoice record holding an Id, a paid flag and last-edit time.
 */
using System;

namespace Pridedor.Models;

public class InvoiceInfo
{
    public string Id { get; set; } = string.Empty;
    public bool IsPaid { get; set; }
    public DateTime lastEdited { get; set; }
}
