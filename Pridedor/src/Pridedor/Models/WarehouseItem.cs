using LiteDB;
using InvoiceModel = Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Models;

/// <summary>
/// LiteDB document for a stock item, used to fill invoice lines.
/// </summary>
public class WarehouseItem
{
    [BsonId]
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string GtuCode { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public InvoiceModel.PriceCalculation PriceBase { get; set; } = InvoiceModel.PriceCalculation.Net;
    public InvoiceModel.VatRateType VatRateType { get; set; } = InvoiceModel.VatRateType.Numeric;
    /// <summary>
    /// Defaults to 23 to match the default Numeric type; null is allowed for the non-rated types.
    /// </summary>
    public int? VatRate { get; set; } = 23;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
