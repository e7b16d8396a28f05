/*
 * Models a corrected invoice: the original lines, their stored line values and per-VAT-slot
 * totals, and recomputes totals for a proposed list of correction lines. CalculateTotals uses
 * HasLineChanges to return the stored totals when nothing differs. Otherwise it subtracts each
 * original line from its slot, adds each correction line, and keeps only the slots the corrections
 * use, in VatSlotOrder. Buyer and line comparisons trim text and treat null as empty.
 */
using System.Xml.Linq;
using Pridedor.Rendering.Models;
using Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Invoices;

public sealed record CorrectionVatTotal(string Slot, string Label, decimal Net, decimal Vat)
{
    public decimal Gross => Net + Vat;
}

public sealed record CorrectionTotals(IReadOnlyList<CorrectionVatTotal> VatTotals, decimal Gross)
{
    public decimal Net => VatTotals.Sum(total => total.Net);
    public decimal Vat => VatTotals.Sum(total => total.Vat);
}

public sealed class CorrectionInvoice
{
    /// <summary>
    /// Sets the order of recalculated slots; a slot missing from this array is dropped from the
    /// result.
    /// </summary>
    internal static readonly string[] VatSlotOrder = ["1", "2", "3", "4", "5", "6_1", "6_2", "6_3", "7", "8", "9", "10", "11"];

    public required XDocument Document { get; init; }
    public required string InvoiceNumber { get; init; }
    public required string KsefNumber { get; init; }
    public required DateTime IssueDate { get; init; }
    public required string Currency { get; init; }
    public required PriceCalculation PriceBase { get; init; }
    public required Party Buyer { get; init; }
    public required IReadOnlyList<InvoiceLine> Lines { get; init; }
    /// <summary>
    /// Read by the same index as Lines, so it needs an entry for every original line once
    /// CalculateTotals finds a change.
    /// </summary>
    internal IReadOnlyList<decimal> LineValues { get; init; } = [];
    public required IReadOnlyList<CorrectionVatTotal> VatTotals { get; init; }
    public required decimal TotalGross { get; init; }

    /// <summary>
    /// Email and phone count only here; HasBuyerDataChanges ignores them.
    /// </summary>
    public bool HasBuyerChanges(Party buyer) =>
        HasBuyerDataChanges(buyer) ||
        !SameText(Buyer.Email, buyer.Email) ||
        !SameText(Buyer.Phone, buyer.Phone);

    internal bool HasBuyerDataChanges(Party buyer) =>
        !SameText(Buyer.Name, buyer.Name) ||
        !SameCountry(Buyer.CountryCode, buyer.CountryCode) ||
        !SameText(Buyer.AddressLine, buyer.AddressLine);

    /// <summary>
    /// A new line (null SourceIndex), a moved line or an edited one each count as a change.
    /// </summary>
    public bool HasLineChanges(IReadOnlyList<CorrectionLine> lines) =>
        lines.Count != Lines.Count ||
        lines.Where((line, index) => line.SourceIndex != index || !IsUnchanged(line)).Any();

    public CorrectionTotals CalculateTotals(IReadOnlyList<CorrectionLine> lines)
    {
        if (!HasLineChanges(lines))
            return new CorrectionTotals(VatTotals, TotalGross);

        // Starting from the stored totals keeps any difference between them and the line sums,
        // such as rounding.
        var totals = VatTotals.ToDictionary(total => total.Slot, total => (total.Net, total.Vat));
        for (var index = 0; index < Lines.Count; index++)
            AddToSlot(totals, Lines[index], Amounts(Lines[index], LineValues[index]), -1);

        foreach (var correction in lines)
            AddToSlot(totals, correction.Line, Amounts(correction), 1);

        // A slot whose lines were all removed disappears from the result even if its subtracted
        // total is nonzero.
        var usedSlots = lines.Select(line => line.Line.VatRate.GetVatSlot()).ToHashSet();
        var visibleTotals = VatSlotOrder
            .Where(slot => usedSlots.Contains(slot) && totals.ContainsKey(slot))
            .Select(slot => new CorrectionVatTotal(slot, GetSlotLabel(slot, lines.Select(line => line.Line)), totals[slot].Net, totals[slot].Vat))
            .ToList();
        // Example: original slot gross 123.00 and recomputed gross 246.00 raise TotalGross by
        // 123.00.
        var grossChange = visibleTotals.Sum(total => total.Gross) - VatTotals.Sum(total => total.Gross);

        return new CorrectionTotals(visibleTotals, TotalGross + grossChange);
    }

    internal bool IsUnchanged(CorrectionLine line) =>
        line.SourceIndex is int sourceIndex && IsSameLine(Lines[sourceIndex], line.Line);

    /// <summary>
    /// Carries the original line's offset between its stored value and the rounded quantity times
    /// price. Example: stored 100.01 against 100.00, new base 200.00 gives 200.01.
    /// </summary>
    internal (decimal Net, decimal Vat) Amounts(CorrectionLine line)
    {
        var baseValue = BaseValue(line.Line);
        if (line.SourceIndex is int sourceIndex)
            baseValue += LineValues[sourceIndex] - BaseValue(Lines[sourceIndex]);

        return Amounts(line.Line, baseValue);
    }

    internal static (decimal Net, decimal Vat) Amounts(InvoiceLine line, decimal value)
    {
        // Non-numeric rates and a null Rate give zero VAT.
        var rate = line.VatRate.Type == VatRateType.Numeric
            ? (line.VatRate.Rate ?? 0) / 100m
            : 0m;
        if (line.PriceBase == PriceCalculation.Gross)
        {
            // Gross pricing takes VAT out of the value: 123.00 at 23% gives VAT 23.00 and net
            // 100.00.
            var vat = RoundMoney(value * rate / (1 + rate));
            return (value - vat, vat);
        }

        return (value, RoundMoney(value * rate));
    }

    internal static decimal BaseValue(InvoiceLine line) => RoundMoney(line.Quantity * line.UnitPrice);
    /// <summary>
    /// Midpoints round away from zero, so 0.005 becomes 0.01.
    /// </summary>
    internal static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    internal static string GetSlotLabel(string slot, IEnumerable<InvoiceLine> lines)
    {
        var vatLabel = string.Join(" / ", lines.Where(line => line.VatRate.GetVatSlot() == slot)
            .Select(line => line.VatRate.ToString())
            .Distinct());

        // Falls back to the slot's generic label when no line in the slot supplies its own rate
        // text.
        return vatLabel.Length > 0 ? vatLabel : VatRate.GetVatSlotLabel(slot);
    }

    private static void AddToSlot(Dictionary<string, (decimal Net, decimal Vat)> totals, InvoiceLine line, (decimal Net, decimal Vat) amounts, int sign)
    {
        var slot = line.VatRate.GetVatSlot();
        // A missing slot yields (0, 0), so a new slot starts from zero.
        totals.TryGetValue(slot, out var current);
        totals[slot] = (current.Net + sign * amounts.Net, current.Vat + sign * amounts.Vat);
    }

    internal static bool SameText(string? before, string? after) =>
        string.Equals(before?.Trim() ?? string.Empty, after?.Trim() ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Country codes compare case-insensitively, unlike other text.
    /// </summary>
    internal static bool SameCountry(string? before, string? after) =>
        string.Equals(before?.Trim() ?? string.Empty, after?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    internal static bool SameVatRate(VatRate before, VatRate after) =>
        before.Type == after.Type && before.Rate == after.Rate;

    private static bool IsSameLine(InvoiceLine before, InvoiceLine after) =>
        SameText(before.Name, after.Name) &&
        SameText(before.Unit, after.Unit) &&
        SameText(before.gtuCode, after.gtuCode) &&
        before.Quantity == after.Quantity &&
        before.UnitPrice == after.UnitPrice &&
        SameVatRate(before.VatRate, after.VatRate);
}
