/*
 * Builds a KSeF Fa(3) correction by deep-copying the source invoice XML and editing the copy in
 * place. BuildCorrection runs its steps in a fixed order: it stamps the header, writes the new
 * issue date and number, writes per-VAT-slot total differences, adds the KOR block that identifies
 * the corrected invoice, edits the buyer, rewrites the rows and adjusts the reverse-charge flag.
 * Most new elements are placed through SetChild or Insert, which use the static order lists to put
 * each element after the nearest earlier sibling. Amounts come from CorrectionInvoice, and element
 * lookup comes from CorrectionInvoiceParser.
 */
using System.Globalization;
using System.Xml.Linq;
using InvoiceModel = Pridedor.Rendering.Models.InvoiceModel;

namespace Pridedor.Invoices;

/// <summary>
/// Produces a correction invoice that references the original invoice's KSeF number and carries
/// the differences in totals, the changed and added rows and any changed buyer data.
/// </summary>
public static class CorrectionInvoiceWriter
{
    /// <summary>
    /// Order lists that Insert consults. A name's index decides which existing siblings a new
    /// element must follow, and siblings whose names are absent from the list are never chosen as
    /// predecessors.
    /// </summary>
    private static readonly string[] HeaderOrder = ["KodFormularza", "WariantFormularza", "DataWytworzeniaFa", "SystemInfo"];
    private static readonly string[] FaOrder =
    [
        "KodWaluty", "P_1", "P_1M", "P_2", "WZ", "P_6", "OkresFa",
        "P_13_1", "P_14_1", "P_14_1W", "P_13_2", "P_14_2", "P_14_2W", "P_13_3", "P_14_3", "P_14_3W",
        "P_13_4", "P_14_4", "P_14_4W", "P_13_5", "P_14_5", "P_13_6_1", "P_13_6_2", "P_13_6_3",
        "P_13_7", "P_13_8", "P_13_9", "P_13_10", "P_13_11", "P_15"
    ];
    /// <summary>
    /// Because StanPrzed is last here, the flag added by StateBefore is placed after any other
    /// listed child of a copied row.
    /// </summary>
    private static readonly string[] LineOrder =
    [
        "NrWierszaFa", "UU_ID", "P_6A", "P_7", "Indeks", "GTIN", "PKWiU", "CN",
        "PKOB", "P_8A", "P_8B", "P_9A", "P_9B", "P_10", "P_11", "P_11A", "P_11Vat",
        "P_12", "P_12_XII", "P_12_Zal_15", "KwotaAkcyzy", "GTU", "Procedura",
        "KursWaluty", "StanPrzed"
    ];
    private static readonly string[] BuyerOrder = ["NrEORI", "DaneIdentyfikacyjne", "Adres", "AdresKoresp", "DaneKontaktowe", "NrKlienta", "IDNabywcy", "JST", "GV"];
    private static readonly string[] IdentificationOrder = ["NIP", "KodUE", "NrVatUE", "KodKraju", "NrID", "BrakID", "Nazwa"];
    private static readonly string[] AddressOrder = ["KodKraju", "AdresL1", "AdresL2", "GLN"];
    private static readonly string[] ContactOrder = ["Email", "Telefon"];
    /// <summary>
    /// One shared instance, used only by CorrectedRow to recompute the counterpart unit price after
    /// a price or VAT change.
    /// </summary>
    private static readonly InvoiceCalculator Calculator = new();

    /// <summary>
    /// Returns a new complete Fa(3) correction invoice based on the source document.
    /// </summary>
    public static XDocument BuildCorrection(
        CorrectionInvoice source,
        InvoiceModel.Party buyer,
        IReadOnlyList<CorrectionLine> lines,
        CorrectionDetails details)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(buyer);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(details);
        // The number must contain non-whitespace text. It is trimmed before it becomes P_2.
        ArgumentException.ThrowIfNullOrWhiteSpace(details.Number);

        // The XDocument copy constructor deep-copies the tree, so every edit below changes only
        // the new document and never source.Document.
        var document = new XDocument(source.Document);
        var root = document.Root!;
        var fa = CorrectionInvoiceParser.Child(root, "Fa")!;
        var header = CorrectionInvoiceParser.Child(root, "Naglowek")!;
        var sourceBuyer = CorrectionInvoiceParser.Child(root, "Podmiot2")!;

        ApplyCorrectionHeader(header);
        SetChild(fa, "P_1", Fa3XmlWriter.Date(details.IssueDate), FaOrder);
        SetChild(fa, "P_2", details.Number.Trim(), FaOrder);
        // CalculateTotals gives the corrected totals, and only their differences from the source
        // totals are written.
        ApplyTotalDifferences(fa, source, source.CalculateTotals(lines));
        // This must run before ApplyBuyer. Podmiot2K takes DaneIdentyfikacyjne and Adres from
        // sourceBuyer while they still hold the original buyer data, and adding an
        // already-parented element clones it.
        ApplyCorrectedInvoiceData(fa, source, buyer, details, sourceBuyer);

        // This uses HasBuyerChanges, while Podmiot2K depends on HasBuyerDataChanges. Podmiot2 can
        // therefore be edited without a Podmiot2K block being added.
        if (source.HasBuyerChanges(buyer))
        {
            ApplyBuyer(sourceBuyer, source.Buyer, buyer);
        }
        ApplyRows(fa, source, lines);
        ApplyReverseCharge(fa, source, lines);

        return document;
    }

    private static void ApplyCorrectionHeader(XElement header)
    {
        // The UTC time is written to the second with a literal Z, and the invariant culture keeps
        // the digits independent of the thread culture.
        SetChild(header, "DataWytworzeniaFa", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), HeaderOrder);
        SetChild(header, "SystemInfo", "Dalnonex - Pridedor", HeaderOrder);
    }

    private static void ApplyTotalDifferences(XElement fa, CorrectionInvoice source, CorrectionTotals totals)
    {
        // Any currency other than PLN, in any letter case, counts as foreign. Only then can slots
        // 1 to 4 get a P_14_xW recomputed from the exchange rate.
        var foreignOriginal = !string.Equals(source.Currency, "PLN", StringComparison.OrdinalIgnoreCase);
        var exchangeRate = FindExchangeRate(fa);
        // ToDictionary throws if two totals share a slot.
        var sourceByVat = source.VatTotals.ToDictionary(total => total.Slot);
        var correctedByVat = totals.VatTotals.ToDictionary(total => total.Slot);

        foreach (var vatSlot in CorrectionInvoice.VatSlotOrder)
        {
            sourceByVat.TryGetValue(vatSlot, out var original);
            correctedByVat.TryGetValue(vatSlot, out var corrected);

            var net = "P_13_" + vatSlot;
            var vat = "P_14_" + vatSlot;
            var vatInPln = "P_14_" + vatSlot + "W";
            // This is evaluated before the stale elements are removed. A VAT difference is written
            // if the copy held P_14_x or if a corrected total exists for slots 1 to 5.
            var hadVat = CorrectionInvoiceParser.Child(fa, vat) is not null
                         || (corrected is not null && vatSlot is "1" or "2" or "3" or "4" or "5");
            // This is the source's PLN VAT, read from the copy before its removal below.
            var originalVat = CorrectionInvoiceParser.Decimal(fa, vatInPln);
            // For example, a foreign invoice with a rate of 4.30 and a corrected VAT of 18.40
            // gives 79.12. For a PLN invoice, the source P_14_xW is kept, so its difference is
            // zero.
            var newVatInPln = corrected is null
                ? null
                : vatSlot is "1" or "2" or "3" or "4" && foreignOriginal && exchangeRate is { } rate
                    ? CorrectionInvoice.RoundMoney(corrected.Vat * rate)
                    : originalVat;
            // The copied values are removed even for slots that do not change, so an unchanged
            // slot is left out of the correction entirely.
            var stale = fa.Elements()
                .Where(e => e.Name.LocalName == net
                            || e.Name.LocalName == vat
                            || e.Name.LocalName == vatInPln)
                .ToList();
            foreach (var element in stale)
            {
                element.Remove();
            }

            // A slot that is missing on both sides also matches here, because null equals null.
            if (original?.Net == corrected?.Net && original?.Vat == corrected?.Vat)
            {
                continue;
            }

            // For example, an original of net 100.00 and VAT 23.00 corrected to 80.00 and 18.40
            // gives P_13_1 of -20.00 and P_14_1 of -4.60.
            var differences = new List<(string Name, decimal Value)>
            {
                (net, (corrected?.Net ?? 0m) - (original?.Net ?? 0m))
            };
            if (hadVat)
            {
                differences.Add((vat, (corrected?.Vat ?? 0m) - (original?.Vat ?? 0m)));
            }
            if (originalVat is not null || newVatInPln is not null)
            {
                differences.Add((vatInPln, (newVatInPln ?? 0m) - (originalVat ?? 0m)));
            }
            // This covers a slot whose totals differ only in a field that is not written, such as
            // VAT when hadVat is false.
            if (differences.All(difference => difference.Value == 0m))
            {
                continue;
            }

            foreach (var difference in differences)
            {
                // Each difference is placed separately through FaOrder, so P_13_x, P_14_x and
                // P_14_xW land in schema order.
                Insert(fa, new XElement(fa.Name.Namespace + difference.Name, Fa3XmlWriter.Money(difference.Value)), FaOrder);
            }
        }

        // P_15 is the gross difference. For example, 123.00 corrected to 98.40 gives -24.60.
        SetChild(fa, "P_15", Fa3XmlWriter.Money(totals.Gross - source.TotalGross), FaOrder);
    }

    private static void ApplyCorrectedInvoiceData(
        XElement fa, CorrectionInvoice source, InvoiceModel.Party buyer, CorrectionDetails details, XElement? originalBuyer)
    {
        var ns = fa.Name.Namespace;
        // RodzajFaktury must exist. The new elements are added directly after it, in argument
        // order, and null arguments are ignored, so a blank reason or unchanged buyer data simply
        // adds nothing.
        var invoiceType = CorrectionInvoiceParser.Child(fa, "RodzajFaktury")!;
        invoiceType.Value = "KOR";
        invoiceType.AddAfterSelf(
            string.IsNullOrWhiteSpace(details.Reason) ? null : new XElement(ns + "PrzyczynaKorekty", details.Reason.Trim()),
            new XElement(ns + "DaneFaKorygowanej",
                new XElement(ns + "DataWystFaKorygowanej", Fa3XmlWriter.Date(source.IssueDate)),
                new XElement(ns + "NrFaKorygowanej", source.InvoiceNumber),
                new XElement(ns + "NrKSeF", 1),
                new XElement(ns + "NrKSeFFaKorygowanej", source.KsefNumber)),
            source.HasBuyerDataChanges(buyer)
                ? new XElement(ns + "Podmiot2K",
                    CorrectionInvoiceParser.Child(originalBuyer, "DaneIdentyfikacyjne"),
                    CorrectionInvoiceParser.Child(originalBuyer, "Adres"))
                : null);
    }

    private static void ApplyRows(XElement fa, CorrectionInvoice source, IReadOnlyList<CorrectionLine> lines)
    {
        var original = CorrectionInvoiceParser.Children(fa, "FaWiersz").ToList();
        // The new rows go where the old ones began: after the node preceding the first row, or at
        // FindLinesAnchor when there are no rows.
        var anchor = original.Count > 0 ? original[0].PreviousNode : FindLinesAnchor(fa);
        // The first non-empty KursWaluty text is copied unchanged into the rows created for new
        // lines.
        var exchangeRate = original
            .Select(row => CorrectionInvoiceParser.Child(row, "KursWaluty")?.Value.Trim())
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));
        // ToDictionary throws if two correction lines name the same source index.
        var byIndex = lines.Where(line => line.SourceIndex is not null).ToDictionary(line => line.SourceIndex!.Value);
        var corrected = new List<XElement>();

        // Every original row needs a matching line. An unchanged row is dropped, and a changed row
        // becomes a before-state copy followed by its corrected copy.
        for (var index = 0; index < original.Count; index++)
        {
            if (!byIndex.TryGetValue(index, out var line))
                throw new InvalidOperationException($"Original invoice line {index + 1} is missing from the correction.");
            if (source.IsUnchanged(line)) continue;

            corrected.Add(StateBefore(original[index]));
            corrected.Add(CorrectedRow(original[index], source, line));
        }
        // Lines without a SourceIndex are new and are added after all the changed pairs.
        corrected.AddRange(lines.Where(line => line.SourceIndex is null)
            .Select(line => CreateRow(fa.Name.Namespace, source, line, exchangeRate)));

        // Remove on the list detaches every original row from fa.
        original.Remove();
        // Rows are renumbered from 1. For example, with row 2 of 3 changed and one line added, the
        // before, corrected and new rows become 1, 2 and 3.
        for (var index = 0; index < corrected.Count; index++)
        {
            SetChild(corrected[index], "NrWierszaFa", (index + 1).ToString(CultureInfo.InvariantCulture), LineOrder);
        }

        // A null anchor means the first row had no preceding node, so the rows go to the front of
        // Fa.
        if (anchor is null)
        {
            fa.AddFirst(corrected);
        }
        else
        {
            anchor.AddAfterSelf(corrected);
        }
    }

    private static XElement StateBefore(XElement originalRow)
    {
        // The copy keeps the original values, and the StanPrzed value of 1 marks it as the state
        // before the correction.
        var row = new XElement(originalRow);
        SetChild(row, "StanPrzed", "1", LineOrder);
        return row;
    }

    private static void ApplyBuyer(XElement buyer, InvoiceModel.Party before, InvoiceModel.Party after)
    {
        var ns = buyer.Name.Namespace;
        // DaneIdentyfikacyjne must exist in Podmiot2. A blank new name removes Nazwa.
        var data = CorrectionInvoiceParser.Child(buyer, "DaneIdentyfikacyjne")!;
        var countryChanged = !CorrectionInvoice.SameCountry(before.CountryCode, after.CountryCode);

        if (!CorrectionInvoice.SameText(before.Name, after.Name))
        {
            SetOrRemove(data, "Nazwa", after.Name, IdentificationOrder);
        }
        // The address is updated when either the country or the address line changes. An Adres
        // element is created only if there is a new line to put in it.
        if (countryChanged || !CorrectionInvoice.SameText(before.AddressLine, after.AddressLine))
        {
            var address = CorrectionInvoiceParser.Child(buyer, "Adres");
            if (address is null && !string.IsNullOrWhiteSpace(after.AddressLine))
                address = Insert(buyer, new XElement(ns + "Adres"), BuyerOrder);
            if (address is not null)
            {
                var country = after.CountryCode.Trim().ToUpperInvariant();
                // A blank country code falls back to PL.
                SetChild(address, "KodKraju", country.Length == 0 ? "PL" : country, AddressOrder);
                // A blank new address line leaves any existing AdresL1 as it is.
                if (!string.IsNullOrWhiteSpace(after.AddressLine))
                    SetChild(address, "AdresL1", after.AddressLine.Trim(), AddressOrder);
            }
        }

        var emailChanged = !CorrectionInvoice.SameText(before.Email, after.Email);
        var phoneChanged = !CorrectionInvoice.SameText(before.Phone, after.Phone);
        if (emailChanged || phoneChanged)
        {
            var contact = CorrectionInvoiceParser.Child(buyer, "DaneKontaktowe");
            // DaneKontaktowe is created only when there is an email or phone to store. Only the
            // changed field is set or removed.
            if (contact is null && (!string.IsNullOrWhiteSpace(after.Email) || !string.IsNullOrWhiteSpace(after.Phone)))
                contact = Insert(buyer, new XElement(ns + "DaneKontaktowe"), BuyerOrder);
            if (contact is not null)
            {
                if (emailChanged)
                {
                    SetOrRemove(contact, "Email", after.Email, ContactOrder);
                }
                if (phoneChanged)
                {
                    SetOrRemove(contact, "Telefon", after.Phone, ContactOrder);
                }
                // An emptied DaneKontaktowe is removed so that no empty container is left behind.
                if (!contact.HasElements)
                {
                    contact.Remove();
                }
            }
        }
    }

    private static XElement CorrectedRow(XElement originalRow, CorrectionInvoice source, CorrectionLine line)
    {
        var row = new XElement(originalRow);
        // SourceIndex is non-null for every line that reaches this method, because ApplyRows finds
        // it by that index.
        var original = source.Lines[line.SourceIndex!.Value];
        var correctedLine = line.Line;
        // The price base decides which columns are primary: P_9B and P_11A for gross, P_9A and
        // P_11 for net.
        var sourceGross = source.PriceBase == InvoiceModel.PriceCalculation.Gross;

        if (!CorrectionInvoice.SameText(original.Name, correctedLine.Name))
        {
            SetOrRemove(row, "P_7", correctedLine.Name, LineOrder);
        }
        if (!CorrectionInvoice.SameText(original.Unit, correctedLine.Unit))
        {
            SetOrRemove(row, "P_8A", correctedLine.Unit, LineOrder);
        }
        if (!CorrectionInvoice.SameText(original.gtuCode, correctedLine.gtuCode))
        {
            SetOrRemove(row, "GTU", correctedLine.gtuCode, LineOrder);
        }

        var quantityChanged = original.Quantity != correctedLine.Quantity;
        var priceChanged = original.UnitPrice != correctedLine.UnitPrice;
        var vatChanged = !CorrectionInvoice.SameVatRate(original.VatRate, correctedLine.VatRate);
        if (quantityChanged)
        {
            SetChild(row, "P_8B", Quantity(correctedLine.Quantity), LineOrder);
        }
        if (vatChanged)
        {
            SetChild(row, "P_12", correctedLine.VatRate.ToString(), LineOrder);
        }
        // The primary unit price is written only if the price changed. The counterpart price is
        // recomputed by Calculator but updated only if the row already had it.
        if (priceChanged || vatChanged)
        {
            var amounts = Calculator.Calculate(correctedLine);
            if (priceChanged)
            {
                SetChild(row, sourceGross ? "P_9B" : "P_9A", UnitPrice(correctedLine.UnitPrice), LineOrder);
            }
            UpdateExisting(row, sourceGross ? "P_9A" : "P_9B",
                UnitPrice(sourceGross ? amounts.UnitNetPrice : amounts.UnitGrossPrice));
        }
        if (quantityChanged || priceChanged || vatChanged)
        {
            // For example, on a gross base with a net of 80.00 and VAT of 18.40, P_11A becomes
            // 98.40. P_11 and P_11Vat, if present, become 80.00 and 18.40.
            var sourceAmounts = source.Amounts(line);
            var net = sourceAmounts.Net;
            var vat = sourceAmounts.Vat;
            SetChild(row, sourceGross ? "P_11A" : "P_11", Fa3XmlWriter.Money(sourceGross ? net + vat : net), LineOrder);
            UpdateExisting(row, sourceGross ? "P_11" : "P_11A", Fa3XmlWriter.Money(sourceGross ? net : net + vat));
            UpdateExisting(row, "P_11Vat", Fa3XmlWriter.Money(vat));
        }
        return row;
    }

    private static XElement CreateRow(XNamespace ns, CorrectionInvoice source, CorrectionLine line, string? exchangeRate)
    {
        var model = line.Line;
        var gross = source.PriceBase == InvoiceModel.PriceCalculation.Gross;
        var amounts = source.Amounts(line);
        var net = amounts.Net;
        var vat = amounts.Vat;
        // The children follow LineOrder. The NrWierszaFa value is later overwritten by ApplyRows,
        // and null optional elements are skipped.
        return new XElement(ns + "FaWiersz",
            new XElement(ns + "NrWierszaFa", model.LineNumber),
            OptionalElement(ns, "P_7", model.Name),
            OptionalElement(ns, "P_8A", model.Unit),
            new XElement(ns + "P_8B", Quantity(model.Quantity)),
            new XElement(ns + (gross ? "P_9B" : "P_9A"), UnitPrice(model.UnitPrice)),
            new XElement(ns + (gross ? "P_11A" : "P_11"), Fa3XmlWriter.Money(gross ? net + vat : net)),
            new XElement(ns + "P_12", model.VatRate.ToString()),
            OptionalElement(ns, "GTU", model.gtuCode),
            exchangeRate is null ? null : new XElement(ns + "KursWaluty", exchangeRate));
    }

    private static void ApplyReverseCharge(XElement fa, CorrectionInvoice source, IReadOnlyList<CorrectionLine> lines)
    {
        // P_18 changes only when reverse-charge presence differs between the source and the
        // correction. The value is 1 when reverse charge is now present and 2 when it is gone.
        var originallyReverse = source.Lines.Any(line => line.VatRate.Type == InvoiceModel.VatRateType.Odwrotne);
        var correctedReverse = lines.Any(line => line.Line.VatRate.Type == InvoiceModel.VatRateType.Odwrotne);
        if (originallyReverse == correctedReverse)
        {
            return;
        }

        var reverse = CorrectionInvoiceParser.Child(CorrectionInvoiceParser.Child(fa, "Adnotacje"), "P_18");
        if (reverse is not null)
        {
            reverse.Value = correctedReverse ? "1" : "2";
        }
    }

    private static decimal? FindExchangeRate(XElement fa)
    {
        // The first row with a parseable KursWaluty wins. Otherwise KursWalutyZ on Fa is used, and
        // the result is null if neither exists.
        return CorrectionInvoiceParser.Children(fa, "FaWiersz")
            .Select(row => CorrectionInvoiceParser.Decimal(row, "KursWaluty"))
            .FirstOrDefault(value => value is not null)
            ?? CorrectionInvoiceParser.Decimal(fa, "KursWalutyZ");
    }

    /// <summary>
    /// Rows go before the first Rozliczenie, Platnosc, WarunkiTransakcji or Zamowienie element. If
    /// no such element is found, or it has no preceding node, they go after the last node of Fa.
    /// </summary>
    private static XNode FindLinesAnchor(XElement fa) => fa.Elements()
        .FirstOrDefault(element => element.Name.LocalName is "Rozliczenie" or "Platnosc" or "WarunkiTransakcji" or "Zamowienie")
        ?.PreviousNode
        ?? fa.LastNode!;

    /// <summary>
    /// An existing child keeps its position and gets only a new value. A missing child is inserted
    /// in order.
    /// </summary>
    private static XElement? SetChild(XElement parent, string localName, string value, string[] order)
    {
        var child = CorrectionInvoiceParser.Child(parent, localName);
        if (child is not null)
        {
            child.Value = value;
            return child;
        }
        return Insert(parent, new XElement(parent.Name.Namespace + localName, value), order);
    }

    private static void SetOrRemove(XElement parent, string localName, string? value, string[] order)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            CorrectionInvoiceParser.Child(parent, localName)?.Remove();
        }
        else
        {
            SetChild(parent, localName, value.Trim(), order);
        }
    }

    private static void UpdateExisting(XElement parent, string localName, string value)
    {
        var child = CorrectionInvoiceParser.Child(parent, localName);
        if (child is not null)
        {
            child.Value = value;
        }
    }

    /// <summary>
    /// For example, inserting P_14_1 into a Fa holding P_1, P_13_1 and P_15 places it after P_13_1.
    /// A name missing from the order has index -1, matches no predecessor and goes first.
    /// </summary>
    private static XElement Insert(XElement parent, XElement element, string[] order)
    {
        var position = Array.IndexOf(order, element.Name.LocalName);
        var previous = parent.Elements().LastOrDefault(e =>
        {
            var index = Array.IndexOf(order, e.Name.LocalName);
            return index >= 0 && index < position;
        });
        if (previous is null)
        {
            parent.AddFirst(element);
        }
        else
        {
            previous.AddAfterSelf(element);
        }
        return element;
    }

    private static XElement? OptionalElement(XNamespace ns, string localName, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new XElement(ns + localName, value.Trim());
    /// <summary>
    /// Quantity drops trailing zeros and keeps up to six decimals, so 2.500 becomes "2.5".
    /// UnitPrice keeps at least two decimals, so 3 becomes "3.00".
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    private static string UnitPrice(decimal value) => value.ToString("0.00######", CultureInfo.InvariantCulture);
}
