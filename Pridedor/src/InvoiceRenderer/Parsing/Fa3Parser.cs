/*
 * Turns FA(3) invoice XML text into the Invoice model. Parse loads the document once and passes it
 * to separate readers for the header, the two parties and the body, which share nothing but the
 * namespace. The body reader works in a fixed order: sale dates, totals, payment, correction data,
 * then lines. Only after every line is built does it group them into VAT summaries. Each line's
 * missing net or gross figures are derived from those present and rounded with RoundMoney.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using InvoiceRenderer.Models;

namespace InvoiceRenderer.Parsing;

public static class Fa3Parser
{
    /// <summary>
    /// Every lookup qualifies names with this namespace, so a document in another namespace finds
    /// no elements and throws at the first required one.
    /// </summary>
    private static readonly XNamespace Ns =
        "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>
    /// Malformed XML throws from XDocument.Parse, and a missing required element throws in the
    /// reader that needs it, so the caller gets a complete Invoice or an exception.
    /// </summary>
    public static Invoice Parse(string xml)
    {
        var doc = XDocument.Parse(xml);

        return new Invoice
        {
            Header = ParseHeader(doc),
            Seller = ParseParty(doc, "Podmiot1"),
            Buyer = ParseParty(doc, "Podmiot2"),
            Body = ParseBody(doc)
        };
    }

    /* ================= HEADER ================= */

    private static Header ParseHeader(XDocument doc)
    {
        // Naglowek, KodFormularza with its wersjaSchemy attribute, WariantFormularza and
        // DataWytworzeniaFa are required; a missing SystemInfo gives an empty string.
        var naglowek = doc.Root!.Element(Ns + "Naglowek")!;

        return new Header
        {
            FormCode = naglowek.Element(Ns + "KodFormularza")!.Value,
            SchemaVersion = naglowek.Element(Ns + "KodFormularza")!
                .Attribute("wersjaSchemy")!.Value,
            Variant = int.Parse(naglowek.Element(Ns + "WariantFormularza")!.Value),
            CreatedAt = DateTime.Parse(naglowek.Element(Ns + "DataWytworzeniaFa")!.Value),
            SystemInfo = naglowek.Element(Ns + "SystemInfo")?.Value ?? ""
        };
    }

    /* ================= PARTY ================= */

    private static Party ParseParty(XDocument doc, string node)
    {
        // The party element is required, but its identification, address and contact children are
        // optional. A missing one gives empty text, null or BRAK.
        var podmiot = doc.Root!.Element(Ns + node)!;
        var daneId = podmiot.Element(Ns + "DaneIdentyfikacyjne");
        var adres = podmiot.Element(Ns + "Adres");
        var kontakt = podmiot.Element(Ns + "DaneKontaktowe");

        return new Party
        {
            NIP = ReadPartyId(daneId),
            Name = daneId?.Element(Ns + "Nazwa")?.Value ?? "",
            CountryCode =
                adres?.Element(Ns + "KodKraju")?.Value ?? "",
            AddressLine = BuildAddressLine(adres),
            Email =
                kontakt?.Element(Ns + "Email")?.Value?.Trim(),
            Phone =
                kontakt?.Element(Ns + "Telefon")?.Value?.Trim()
        };
    }

    /// <summary>
    /// Joins the trimmed AdresL1 and AdresL2 with a comma, e.g. A and B give "A, B". A blank line
    /// yields the other alone, and no Adres gives an empty string.
    /// </summary>
    private static string BuildAddressLine(XElement? adres)
    {
        if (adres == null)
            return "";

        var l1 = adres.Element(Ns + "AdresL1")?.Value?.Trim();
        var l2 = adres.Element(Ns + "AdresL2")?.Value?.Trim();

        if (string.IsNullOrWhiteSpace(l1))
            return l2 ?? "";

        if (string.IsNullOrWhiteSpace(l2))
            return l1;

        return $"{l1}, {l2}";
    }

    /// <summary>
    /// Takes the first identifier found, in this order: NIP, KodUE joined to NrVatUE, KodKraju
    /// joined to NrID, then NrID alone. Values are trimmed and whitespace counts as missing. E.g.
    /// KodUE DE with NrVatUE 123 gives DE123, and nothing usable gives BRAK.
    /// </summary>
    private static string ReadPartyId(XElement? daneId)
    {
        if (daneId == null)
            return "BRAK";

        // NIP
        var nip = daneId.Element(Ns + "NIP")?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(nip))
            return nip;

        // VAT UE -> KodUE + NrVatUE
        var kodUe = daneId.Element(Ns + "KodUE")?.Value?.Trim();
        var nrVatUe = daneId.Element(Ns + "NrVatUE")?.Value?.Trim();
        // Both parts are needed; one without the other falls through to the NrID checks.
        if (!string.IsNullOrWhiteSpace(kodUe) && !string.IsNullOrWhiteSpace(nrVatUe))
            return kodUe + nrVatUe;

        // Inny kontrahent -> KodKraju + NrID, lub sam NrID
        var nrId = daneId.Element(Ns + "NrID")?.Value?.Trim();
        var kod = daneId.Element(Ns + "KodKraju")?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(nrId) && !string.IsNullOrWhiteSpace(kod))
            return kod + nrId;

        if (!string.IsNullOrWhiteSpace(nrId))
            return nrId;

        return "BRAK";
    }

    /* ================= INVOICE ================= */

    private static InvoiceBody ParseBody(XDocument doc)
    {
        // Fa, KodWaluty, P_1, P_2 and P_15 are required, and each line needs NrWierszaFa, P_7,
        // P_8A and P_8B.
        var fa = doc.Root!.Element(Ns + "Fa")!;

        var rodzajFaktury =
            fa.Element(Ns + "RodzajFaktury")?.Value;

        // Only the exact text KOR, untrimmed and case-sensitive, marks a correction. A missing
        // RodzajFaktury or any other value gives Standard.
        var isCorrection =
            rodzajFaktury == "KOR";

        /* --- Data sprzedaży / usługi / okres ---
         * Jeśli brak P_6 (data sprzedaży), a jest OkresFa, jako datę sprzedaży bierzemy
         * P_6_Do (koniec okresu), a w drugiej kolejności P_6_Od. P_6_Od/P_6_Do przechowujemy
         * oddzielnie, aby w UI dało się wyświetlić pełny zakres.
         */

        DateTime saleDate;
        // The period bounds are set only in the OkresFa branch. When P_6 exists, OkresFa is
        // ignored and both stay null.
        DateTime? periodStart = null;
        DateTime? periodEnd = null;

        var p6 = fa.Element(Ns + "P_6");
        var okres = fa.Element(Ns + "OkresFa");

        if (p6 != null)
        {
            saleDate = DateTime.Parse(p6.Value);
        }
        else if (okres != null)
        {
            var odEl = okres.Element(Ns + "P_6_Od");
            var doEl = okres.Element(Ns + "P_6_Do");

            // TryParse makes an unparsable bound count as missing instead of failing the invoice.
            if (odEl != null && DateTime.TryParse(odEl.Value, out var od))
                periodStart = od;

            if (doEl != null && DateTime.TryParse(doEl.Value, out var doDate))
                periodEnd = doDate;

            // Priorytet: data zakończenia okresu, potem data początku.
            if (periodEnd.HasValue)
                saleDate = periodEnd.Value;
            else if (periodStart.HasValue)
                saleDate = periodStart.Value;
            else
                saleDate = DateTime.Parse(fa.Element(Ns + "P_1")!.Value);
        }
        else
        {
            // minimalny fallback, aby nie wysadzić parsowania w nietypowej wersji FA(3)
            saleDate = DateTime.Parse(fa.Element(Ns + "P_1")!.Value);
        }

        // Totals sum the P_13_ and P_14_ families through ReadDecimalSum, while P_15 is a single
        // required value. Payment, correction and lines are attached after construction.
        var body = new InvoiceBody
        {
            Currency = fa.Element(Ns + "KodWaluty")!.Value,
            Type = isCorrection
                ? InvoiceType.Correction
                : InvoiceType.Standard,

            IssueDate = DateTime.Parse(fa.Element(Ns + "P_1")!.Value),
            Number = fa.Element(Ns + "P_2")!.Value,

            SaleDate = saleDate,

            SalePeriodStart = periodStart,
            SalePeriodEnd = periodEnd,

            TotalNet = ReadDecimalSum(fa, "P_13_"),
            TotalVat = ReadDecimalSum(fa, "P_14_"),
            TotalGross = ReadDecimal(fa, "P_15")
        };


        // PaymentInfo exists only when Platnosc does. Each field is set only when its element is
        // present and, for dates, parses.
        var platnosc = fa.Element(Ns + "Platnosc");
        if (platnosc != null)
        {
            var paymentInfo = new PaymentInfo();
            var zaplacono = platnosc.Element(Ns + "Zaplacono");
            // A blank Zaplacono leaves Paid null. Non-blank text other than 1 or true (any case)
            // sets false, e.g. 0 or yes.
            if (zaplacono != null && !string.IsNullOrWhiteSpace(zaplacono.Value))
            {
                // Akceptuje formaty: "1", "true", "0", "false"
                paymentInfo.Paid = zaplacono.Value.Trim() == "1" || zaplacono.Value.Trim().ToLowerInvariant() == "true";
            }
            var dataZaplaty = platnosc.Element(Ns + "DataZaplaty");
            if (dataZaplaty != null && DateTime.TryParse(dataZaplaty.Value, out var dt))
            {
                paymentInfo.PaymentDate = dt;
            }
            // A missing TerminPlatnosci or Termin leaves DueDate null.
            var termin = platnosc.Element(Ns + "TerminPlatnosci")?.Element(Ns + "Termin");
            if (termin != null && DateTime.TryParse(termin.Value, out var termDt))
            {
                paymentInfo.DueDate = termDt;
            }
            var forma = platnosc.Element(Ns + "FormaPlatnosci");
            if (forma != null)
            {
                paymentInfo.Method = forma.Value;
            }
            var rachunek = platnosc.Element(Ns + "RachunekBankowy");
            if (rachunek != null)
            {
                var nr = rachunek.Element(Ns + "NrRB");
                var bank = rachunek.Element(Ns + "NazwaBanku");
                if (nr != null) paymentInfo.BankAccount = nr.Value;
                if (bank != null) paymentInfo.BankName = bank.Value;
            }
            body.Payment = paymentInfo;
        }

        /* --- korekta --- */

        if (isCorrection)
        {
            // Correction stays null for standard invoices and for corrections without
            // DaneFaKorygowanej. Each of its three values is optional, and an unparsable date
            // becomes null.
            var corr =
                fa.Element(Ns + "DaneFaKorygowanej");

            if (corr != null)
            {
                var dataWystEl = corr.Element(Ns + "DataWystFaKorygowanej");
                var nrFaKorEl = corr.Element(Ns + "NrFaKorygowanej");
                var nrKSeFEl = corr.Element(Ns + "NrKSeFFaKorygowanej");
                body.Correction = new CorrectionInfo
                {
                    CorrectedInvoiceDate = dataWystEl != null && DateTime.TryParse(dataWystEl.Value, out var d)
                        ? d
                        : (DateTime?)null,
                    CorrectedInvoiceNumber = nrFaKorEl?.Value,
                    CorrectedKsefNumber = nrKSeFEl?.Value
                };
            }
        }

        /* --- lines --- */

        foreach (var line in fa.Elements(Ns + "FaWiersz"))
        {
            // Lines are read in document order; a non-numeric NrWierszaFa or P_8B throws.
            var vat = ReadVatRate(line);

            var isNumeric = vat.Type == VatRateType.Numeric && vat.Rate.HasValue;
            // The rate is a percentage, so 23 becomes 0.23. Non-numeric kinds use 0 but take their
            // own branches below.
            var vatRate = isNumeric ? vat.Rate!.Value / 100m : 0m;

            var qty = ReadDecimal(line, "P_8B");
            // TryReadDecimal turns a missing, blank or unparsable field into null, so the branches
            // can tell which figures were given.
            var netPriceRaw = TryReadDecimal(line, "P_9A");
            var grossPriceRaw = TryReadDecimal(line, "P_9B");
            var netValueRaw = TryReadDecimal(line, "P_11");
            var grossValueRaw = TryReadDecimal(line, "P_11A");

            var prevEl = line.Element(Ns + "StanPrzed");
            // Only 1 or true in any case counts. The flag matters only for correction summaries,
            // where such lines are subtracted.
            bool isPrev = prevEl != null
                && (prevEl.Value.Trim() == "1"
                    || prevEl.Value.Trim().ToLowerInvariant() == "true");

            // Any gross figure makes the line gross-based; P_9A and P_11 are then ignored and net
            // is derived from gross.
            bool hasGrossInput = grossPriceRaw.HasValue || grossValueRaw.HasValue;

            if (hasGrossInput)
            {
                // Without P_9B the unit price is P_11A over quantity, e.g. 246 / 2 = 123. A
                // quantity of 0 gives 0 instead of dividing by zero.
                var grossUnitPrice = grossPriceRaw
                    ?? (qty != 0 ? (grossValueRaw ?? 0m) / qty : 0m);

                var grossValue = grossValueRaw
                    ?? grossUnitPrice * qty;

                decimal unitNetPrice;
                decimal netValue;

                if (isNumeric)
                {
                    // Net is gross divided by one plus the rate, with unit and value each rounded
                    // separately. At 23%, 123 gives 100.00 and 246 gives 200.00, so unit net times
                    // quantity can differ from line net by a cent.
                    var divisor = 1m + vatRate;
                    unitNetPrice = RoundMoney(grossUnitPrice / divisor);
                    netValue = RoundMoney(grossValue / divisor);
                }
                else
                {
                    // For zw, np, oo and unknown rates, net equals rounded gross, so the line adds
                    // no VAT.
                    unitNetPrice = RoundMoney(grossUnitPrice);
                    netValue = RoundMoney(grossValue);
                }

                body.Lines.Add(new InvoiceLine
                {
                    LineNumber = int.Parse(line.Element(Ns + "NrWierszaFa")!.Value),
                    Name = line.Element(Ns + "P_7")!.Value,
                    Unit = line.Element(Ns + "P_8A")!.Value,
                    Quantity = qty,

                    PriceBase = PriceCalculation.Gross,

                    UnitNetPrice = unitNetPrice,
                    UnitGrossPrice = RoundMoney(grossUnitPrice),

                    NetValue = netValue,
                    GrossValue = RoundMoney(grossValue),

                    VatRate = vat,
                    IsPreviousState = isPrev
                });
            }
            else
            {
                // This mirrors the gross branch. P_9A falls back to P_11 over quantity, P_11 falls
                // back to unit price times quantity, and with neither given both are 0.
                var netUnitPrice = netPriceRaw
                    ?? (qty != 0 ? (netValueRaw ?? 0m) / qty : 0m);

                var netValue = netValueRaw
                    ?? netUnitPrice * qty;

                decimal unitGrossPrice;
                decimal grossValue;

                if (isNumeric)
                {
                    // Gross is the unrounded net times one plus the rate, rounded once. E.g. P_9A
                    // 10 with quantity 3 gives net 30 and, at 8%, gross 32.40.
                    unitGrossPrice = RoundMoney(netUnitPrice * (1m + vatRate));
                    grossValue = RoundMoney(netValue * (1m + vatRate));
                }
                else
                {
                    // Non-numeric rates keep net and gross equal, rounded as the net fields below.
                    unitGrossPrice = RoundMoney(netUnitPrice);
                    grossValue = RoundMoney(netValue);
                }

                body.Lines.Add(new InvoiceLine
                {
                    LineNumber = int.Parse(line.Element(Ns + "NrWierszaFa")!.Value),
                    Name = line.Element(Ns + "P_7")!.Value,
                    Unit = line.Element(Ns + "P_8A")!.Value,
                    Quantity = qty,

                    PriceBase = PriceCalculation.Net,

                    UnitNetPrice = RoundMoney(netUnitPrice),
                    UnitGrossPrice = unitGrossPrice,

                    NetValue = RoundMoney(netValue),
                    GrossValue = grossValue,

                    VatRate = vat,
                    IsPreviousState = isPrev
                });
            }
        }

        /* --- VAT summaries ---
         * Dla korekty pozycje oznaczone <StanPrzed>1</StanPrzed> są odejmowane od pozycji
         * stanu po korekcie.
         */

        foreach (var vatGroup in body.Lines.GroupBy(l => (l.VatRate.Type, l.VatRate.Rate)))
        {
            // Lines group by rate kind and value in order of first appearance, and 23 and 23.00
            // share a group. Each group yields one summary, and its first line's VatRate
            // represents it.
            var vat = vatGroup.First().VatRate;

            if (body.Type == InvoiceType.Correction)
            {
                // Dla korekty liczymy różnicę (po) minus (przed) na kwotach netto i brutto.

                var netDifference = RoundMoney(
                    vatGroup.Where(x => !x.IsPreviousState).Sum(x => x.NetValue)
                    - vatGroup.Where(x => x.IsPreviousState).Sum(x => x.NetValue)
                );

                var grossDifference = RoundMoney(
                    vatGroup.Where(x => !x.IsPreviousState).Sum(x => x.GrossValue)
                    - vatGroup.Where(x => x.IsPreviousState).Sum(x => x.GrossValue)
                );

                // VAT is gross minus net, not rate times net. E.g. after-state net 150 and gross
                // 184.50 against before-state 100 and 123 give net 50.00, gross 61.50 and VAT
                // 11.50. A negative result means the correction lowers the amounts.
                var vatDifference = RoundMoney(grossDifference - netDifference);

                body.VatSummaries.Add(new VatSummary
                {
                    VatRate = vat,
                    Net = netDifference,
                    Vat = vatDifference
                });
            }
            else
            {
                // Here StanPrzed is ignored and every line adds in. VAT is the summed gross minus
                // net of the lines, so it matches the line amounts.
                body.VatSummaries.Add(new VatSummary
                {
                    VatRate = vat,
                    Net = RoundMoney(vatGroup.Sum(x => x.NetValue)),
                    Vat = RoundMoney(vatGroup.Sum(x => x.GrossValue - x.NetValue))
                });
            }
        }

        return body;
    }

    /* ================= MATH ================= */

    private static decimal ReadDecimal(XElement parent, string name) =>
        decimal.Parse(parent.Element(Ns + name)!.Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike ReadDecimal, which throws on a missing or unparsable element, this returns null. Both
    /// use the invariant culture, with a dot as the decimal separator.
    /// </summary>
    private static decimal? TryReadDecimal(XElement parent, string name)
    {
        var el = parent.Element(Ns + name);
        if (el == null || string.IsNullOrWhiteSpace(el.Value))
            return null;

        return decimal.TryParse(
            el.Value,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var v) ? v : (decimal?)null;
    }


    /// <summary>
    /// Sums direct children whose local name starts with the prefix, e.g. P_13_1 and P_13_2; the
    /// amounts converted to PLN (P_14_1W and the like) are left out.
    /// </summary>
    private static decimal ReadDecimalSum(XElement parent, string elementPrefix)
    {
        // Only direct children in the invoice namespace count, and an unparsable value adds 0.
        // E.g. P_13_1 100 and P_13_2 50 give 150, and no match gives 0.
        return parent.Elements()
            .Where(e =>
                e.Name.Namespace == Ns &&
                e.Name.LocalName.StartsWith(elementPrefix) &&
                !e.Name.LocalName.EndsWith('W'))
            .Select(e =>
                decimal.TryParse(
                    e.Value,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var v) ? v : 0m
            )
            .Sum();
    }

    /// <summary>
    /// Rounds to cents with halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where
    /// banker's rounding would give 2.34.
    /// </summary>
    static decimal RoundMoney(decimal value)
    => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any number in P_12 becomes Numeric with that value. zw, np and oo in any case map to their
    /// kinds, and a missing, blank or other value gives Nieznana.
    /// </summary>
    private static VatRate ReadVatRate(XElement line)
    {
        var p12 = line.Element(Ns + "P_12");

        if (p12 == null || string.IsNullOrWhiteSpace(p12.Value))
        {
            return new VatRate
            {
                Type = VatRateType.Nieznana
            };
        }

        var raw = p12.Value.Trim().ToLowerInvariant();

        // Numbers are tried first, so 0 becomes a numeric zero rate.
        if (decimal.TryParse(
            raw,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var numeric))
        {
            return new VatRate
            {
                Type = VatRateType.Numeric,
                Rate = numeric
            };
        }

        return raw switch
        {
            "zw" => new VatRate { Type = VatRateType.Zwolniona },
            "np" => new VatRate { Type = VatRateType.NiePodlega },
            "oo" => new VatRate { Type = VatRateType.Odwrotne },
            _ => new VatRate { Type = VatRateType.Nieznana }
        };
    }
}
