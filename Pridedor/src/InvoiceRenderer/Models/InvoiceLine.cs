namespace InvoiceRenderer.Models;

/// <summary>
/// Values are rounded to cents, and the side given in the XML keeps its original numbers while the
/// other side is derived.
/// </summary>
public class InvoiceLine
{
    // Struktura pozycji

    public required int LineNumber { get; init; }
    public required string Name { get; init; }
    public required string Unit { get; init; }
    public required decimal Quantity { get; init; }

    // Sposób wyliczenia ceny (na podstawie oryginalnych wartości z XML)

    public required PriceCalculation PriceBase { get; init; }

    // WARTOŚCI WYLICZONE

    // Ceny jednostkowe (tagi P_9A / P_9B) – zawsze w modelu

    public required decimal UnitNetPrice { get; init; }
    public required decimal UnitGrossPrice { get; init; }

    // Główne wartości liniowe (na podstawie tagów P_11 / P_11A)

    public required decimal NetValue { get; init; }
    public required decimal GrossValue { get; init; }

    public required VatRate VatRate { get; init; }

    /// <summary>
    /// On corrections marks the pre-correction state; these lines are subtracted in the VAT
    /// summaries.
    /// </summary>
    public bool IsPreviousState { get; init; }

    // 🟢 Używać tego do prezentacji

    public decimal DisplayUnitPrice =>
        PriceBase == PriceCalculation.Gross
            ? UnitGrossPrice
            : UnitNetPrice;

    /// <summary>
    /// Shows the value on the side the document was priced in, avoiding a derived, possibly
    /// re-rounded figure.
    /// </summary>
    public decimal DisplayLineValue =>
        PriceBase == PriceCalculation.Gross
            ? GrossValue
            : NetValue;
}
