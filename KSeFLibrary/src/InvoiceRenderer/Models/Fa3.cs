/*
 * Produces KSeF FA(3) XML for an invoice. Header emits the Naglowek element from fixed form
 * constants and a creation time, and Invoice.BuildBody emits the Fa element in a fixed child
 * sequence, filling it from private helpers for the VAT totals and annotations. A non-PLN currency
 * turns on exchange-rate handling, which is passed to each line and used to add PLN VAT amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Pridedor.Invoices;
using Pridedor.Rendering.Models.InvoiceModel;
using InvoiceRenderer.Models;
using static Pridedor.Invoices.Fa3XmlWriter;

namespace InvoiceRenderer.Models;

public class Header
{
    public const string FormCode     = "FA";
    public const string SystemCode   = "FA (3)";
    public const string SchemaVersion = "1-0E";
    public const int    Variant      = 3;
    public const string SystemInfo   = "Dalnonex - Pridedor";

    public required DateTime CreatedAt { get; init; }

    /// <summary>
    /// ToUniversalTime shifts a local or unspecified-kind value to UTC before formatting, which is
    /// what makes the literal Z suffix correct.
    /// </summary>
    public XElement Build() => new(Tns + "Naglowek",
        new XElement(Tns + "KodFormularza",
            new XAttribute("kodSystemowy", SystemCode),
            new XAttribute("wersjaSchemy", SchemaVersion),
            FormCode),
        El("WariantFormularza", Variant),
        El("DataWytworzeniaFa", CreatedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
        OptionalEl("SystemInfo", SystemInfo));
}

public class Invoice
{
    public required Header Header { get; init; }
    public required Party Seller { get; init; }
    public required Party Buyer { get; init; }
    public Party? Receiver { get; init; }
    public string? ReceiverRole { get; init; }
    public BankAccountInfo? SellerBankAccount { get; init; }
    public required InvoiceBody Body { get; init; }

    /// <summary>Zwraca tylko element Fa.</summary>
    public XElement BuildBody()
    {
        // The comparison ignores case, so "pln" counts as domestic, while a null currency is
        // treated as foreign.
        var isForeignCurrency = !String.Equals(Body.Currency, "PLN", StringComparison.OrdinalIgnoreCase);

        // This is checked before any element is built, which also guarantees the non-null rate
        // that BuildVatTotals dereferences.
        if (isForeignCurrency && Body.ExchangeRate == null)
            throw new InvalidOperationException("Faktura w walucie obcej wymaga kursu waluty.");

        var fa = new XElement(Tns + "Fa",
            El("KodWaluty", Body.Currency),
            El("P_1", Date(Body.IssueDate)),
            El("P_2", Body.Number),
            El("P_6", Date(Body.SaleDate)));

        // P_13_x / P_14_x dla każdego używanego slotu VAT (kolejność FA(3))
        fa.Add(BuildVatTotals(isForeignCurrency));

        fa.Add(El("P_15", Money(Body.TotalGross)));

        fa.Add(BuildAnnotations());

        fa.Add(El("RodzajFaktury", "VAT"));

        // Lines receive the exchange rate only on foreign-currency invoices and get null
        // otherwise.
        fa.Add(Body.Lines.Select(line => line.Build(isForeignCurrency ? Body.ExchangeRate : null)));

        fa.Add(Body.BuildPayment(Body.IssueDate, SellerBankAccount));
        fa.Add(Body.BuildTransactionConditions());

        return fa;
    }

    private static readonly InvoiceCalculator Calculator = new();

    /// <summary>
    /// Sets the order of the emitted P_13 and P_14 elements; slots missing from the summaries are
    /// skipped, and a slot key outside this list is never written.
    /// </summary>
    private static readonly string[] VatSlotOrder = new[]
    {
        "1",
        "2",
        "3",
        "4",
        "6_1",
        "6_2",
        "6_3",
        "7",
        "8",
        "9",
        "10"
    };

    private IEnumerable<XElement> BuildVatTotals(bool isForeignCurrency)
    {
        // Summaries sharing a slot are merged, e.g. two summaries mapped to slot "1" with net 100
        // and 50 give a P_13_1 of 150.
        var slots = Body.VatSummaries
            .GroupBy(summary => summary.VatRate.GetVatSlot())
            .ToDictionary(
                group => group.Key,
                group => (Net: group.Sum(s => s.Net), Vat: group.Sum(s => s.Vat)));

        foreach (var slot in VatSlotOrder)
        {
            if (!slots.TryGetValue(slot, out var totals))
                continue;

            yield return El($"P_13_{slot}", Money(totals.Net));

            // Only slots 1 to 3 carry a VAT amount; the other slots report the net value alone.
            if (slot is "1" or "2" or "3")
            {
                yield return El($"P_14_{slot}", Money(totals.Vat));

                if (isForeignCurrency)
                {
                    // The summed VAT is converted per slot, e.g. 23.00 at a rate of 4.3215 gives
                    // 99.3945, which rounds to 99.39.
                    var vatInPln = Math.Round(totals.Vat * Body.ExchangeRate!.Value, 2, MidpointRounding.AwayFromZero);
                    yield return El($"P_14_{slot}W", Money(vatInPln));
                }
            }
        }
    }

    private XElement BuildAnnotations()
    {
        // A single reverse-charge line anywhere on the invoice is enough to set P_18 to 1.
        var reverseCharge = Body.Lines.Any(line => line.VatRate.Type == VatRateType.Odwrotne);

        return new XElement(Tns + "Adnotacje",
            El("P_16", 2),
            El("P_17", 2),
            El("P_18", reverseCharge ? 1 : 2),
            El("P_18A", Body.SplitPayment ? 1 : 2),
            new XElement(Tns + "Zwolnienie", El("P_19N", 1)),
            new XElement(Tns + "NoweSrodkiTransportu", El("P_22N", 1)),
            El("P_23", 2),
            new XElement(Tns + "PMarzy", El("P_PMarzyN", 1)));
    }
}
