/*
 * Holds the header values that the parser reads from each invoice's Naglowek element.
 */
namespace InvoiceRenderer.Models;

public class Header
{
    public required string FormCode { get; init; }
    public required string SchemaVersion { get; init; }
    public required int Variant { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required string SystemInfo { get; init; }
}
