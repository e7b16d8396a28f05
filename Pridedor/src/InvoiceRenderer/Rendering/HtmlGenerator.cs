/*
 * Fills an HTML invoice template by plain string replacement of {{...}} placeholders with values
 * and HTML fragments built from an Invoice. Generate first runs ReplaceScalars for the
 * single-value tokens, then swaps in the section fragments (correction block, item rows, VAT
 * summary rows, payment block, contact blocks) that the private Build methods assemble with
 * StringBuilder. Text taken from the invoice passes through WebUtility.HtmlEncode before
 * insertion, while generated markup and fixed Polish labels go in as-is. Amounts are formatted
 * with the pl-PL culture, most dates as yyyy-MM-dd, and the verification link and its QR code come
 * from the seller NIP, the issue date and the file token.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using InvoiceRenderer.Models;

namespace InvoiceRenderer.Rendering
{
    /// <summary>
    /// Holds no state; every method works only on its arguments, so calls can run concurrently.
    /// </summary>
    public static class HtmlGenerator
    {
        /// <summary>
        /// string.Replace swaps every occurrence of a token, a token absent from the template is
        /// skipped, and any token not handled here stays in the output unchanged. Seller, Buyer,
        /// Header and Body are dereferenced without null checks in ReplaceScalars, so a null there
        /// throws.
        /// </summary>
        public static string Generate(string template, string ksefNumber, Invoice invoice, string fileToken)
        {
            template = ReplaceScalars(template, ksefNumber, invoice, fileToken);
            var isCorrection = invoice.Body.Type == InvoiceType.Correction;
            // The correction block appears only for a correction invoice that also carries
            // correction data; otherwise the token is still replaced with empty text so no raw
            // placeholder reaches the page.
            if (isCorrection && invoice.Body.Correction != null)
            {
                template = template.Replace("{{Invoice.CorrectionSection}}", BuildCorrectionSection(invoice.Body.Correction));
            }
            else
            {
                template = template.Replace("{{Invoice.CorrectionSection}}", string.Empty);
            }
            // The extra "Stan przed" header column depends on the same isCorrection flag passed to
            // BuildLines, which keeps the header and the cell count of each row in step.
            template = template.Replace("{{Invoice.PreviousStateHeader}}", isCorrection
                ? "<th class=\"table-basic__header\">Stan przed</th>"
                : string.Empty);
            template = template.Replace("{{Invoice.Items}}", BuildLines(invoice.Body.Lines, isCorrection));
            template = template.Replace("{{Invoice.VatSummary}}", BuildVatSummary(invoice.Body.VatSummaries));
            template = template.Replace("{{Invoice.PaymentSection}}", BuildPaymentSection(invoice.Body.Payment));
            template = template.Replace("{{Seller.Contact}}", BuildContactSection(invoice.Seller));
            template = template.Replace("{{Buyer.Contact}}", BuildContactSection(invoice.Buyer));
            return template;
        }

        /// <summary>
        /// The heading is always emitted; each of the three detail rows appears only when its value
        /// is present, so a correction with no details still shows an empty titled block. The
        /// caller guarantees correction is not null.
        /// </summary>
        private static string BuildCorrectionSection(CorrectionInfo correction)
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"section-data\">\n");
            sb.Append("<div class=\"line-basic\"></div>\n");
            sb.Append("<div class=\"section-data__wrapper-left\">\n");
            sb.Append("<span class=\"section-data__header section-data__header--h1\">Dane identyfikacyjne faktury korygowanej</span>\n");

            if (correction.CorrectedInvoiceDate.HasValue)
            {
                sb.Append("<span class=\"label-data-info\">\n");
                sb.Append("<span class=\"label-data-info--name\">Data wystawienia faktury, której dotyczy faktura korygująca:</span>\n");
                // The formatted date contains only digits and dashes, so it is inserted without
                // HTML encoding.
                sb.Append($"<span class=\"label-data-info--value\">{correction.CorrectedInvoiceDate.Value:yyyy-MM-dd}</span>\n");
                sb.Append("</span>\n");
            }

            if (!string.IsNullOrWhiteSpace(correction.CorrectedInvoiceNumber))
            {
                sb.Append("<span class=\"label-data-info\">\n");
                sb.Append("<span class=\"label-data-info--name\">Numer faktury korygowanej:</span>\n");
                sb.Append($"<span class=\"label-data-info--value\">{WebUtility.HtmlEncode(correction.CorrectedInvoiceNumber)}</span>\n");
                sb.Append("</span>\n");
            }

            if (!string.IsNullOrWhiteSpace(correction.CorrectedKsefNumber))
            {
                sb.Append("<span class=\"label-data-info\">\n");
                sb.Append("<span class=\"label-data-info--name\">Numer KSeF faktury korygowanej:</span>\n");
                sb.Append($"<span class=\"label-data-info--value\">{WebUtility.HtmlEncode(correction.CorrectedKsefNumber)}</span>\n");
                sb.Append("</span>\n");
            }

            sb.Append("</div>\n");
            sb.Append("<div class=\"section-data__wrapper-right\"></div>\n");
            sb.Append("</div>\n");

            return sb.ToString();
        }

        /// <summary>
        /// A null payment yields empty text. Otherwise the "Płatność" block is always written, even
        /// when every field is empty, and the due-date table and bank block follow as separate
        /// section-data divs.
        /// </summary>
        private static string BuildPaymentSection(PaymentInfo payment)
        {
            if (payment == null)
                return string.Empty;

            var sb = new StringBuilder();
            sb.Append("<div class=\"section-data\">\n");
            sb.Append("<div class=\"line-basic\"></div>\n");
            sb.Append("<span class=\"section-data__header section-data__header--h1\">Płatność</span>\n");

            if (payment.Paid.HasValue)
            {
                sb.Append($"<span class=\"label-data-info\">\n<span class=\"label-data-info--name\">Informacja o płatności:</span>\n<span class=\"label-data-info--value\">{(payment.Paid.Value ? "Zapłacono" : "Brak zapłaty")}</span>\n</span>\n");
            }
            if (payment.PaymentDate.HasValue)
            {
                sb.Append($"<span class=\"label-data-info\">\n<span class=\"label-data-info--name\">Data zapłaty:</span>\n<span class=\"label-data-info--value\">{payment.PaymentDate.Value:yyyy-MM-dd}</span>\n</span>\n");
            }
            if (!string.IsNullOrWhiteSpace(payment.Method))
            {
                // Known codes become labels and anything else is shown as given, encoded: " 6 "
                // trims to "6" and shows "Przelew", while "X" is shown as "X".
                var methodLabel = MapPaymentMethod(payment.Method) ?? payment.Method;
                sb.Append($"<span class=\"label-data-info\">\n<span class=\"label-data-info--name\">Forma płatności:</span>\n<span class=\"label-data-info--value\">{WebUtility.HtmlEncode(methodLabel)}</span>\n</span>\n");
            }
            sb.Append("</div>\n");

            if (payment.DueDate.HasValue)
            {
                sb.Append("<div class=\"section-data\">\n");
                sb.Append("<div class=\"section-data__wrapper-right\">\n");
                sb.Append("<div class=\"keep-together to-right to-right--with-margin\">\n");
                sb.Append("<table class=\"table-basic table-basic--wide\">\n");
                sb.Append("<thead><tr><th class=\"table-basic__header\">Termin płatności</th></tr></thead><tbody>\n");
                sb.Append($"<tr><td class=\"table-basic__cell\">{payment.DueDate.Value:yyyy-MM-dd}</td></tr>\n");
                sb.Append("</tbody></table>");
                sb.Append("</div></div></div>\n");
            }

            // Bank account
            if (!string.IsNullOrWhiteSpace(payment.BankAccount) || !string.IsNullOrWhiteSpace(payment.BankName))
            {
                // The bank block appears if either value is present, and within it each table row
                // is written only for a value that is present.
                sb.Append("<div class=\"section-data\">\n");
                sb.Append("<div class=\"line-basic\"></div>\n");
                sb.Append("<div class=\"section-data__wrapper-left\">\n");
                sb.Append("<span class=\"section-data__header section-data__header--h1\">Numer rachunku bankowego</span>\n");
                sb.Append("<table class=\"table-basic\"><tbody>\n");
                if (!string.IsNullOrWhiteSpace(payment.BankAccount))
                    sb.Append($"<tr><th class=\"table-basic__header\">Pełny numer rachunku</th><td class=\"table-basic__cell\">{WebUtility.HtmlEncode(payment.BankAccount)}</td></tr>\n");
                if (!string.IsNullOrWhiteSpace(payment.BankName))
                    sb.Append($"<tr><th class=\"table-basic__header\">Nazwa banku</th><td class=\"table-basic__cell\">{WebUtility.HtmlEncode(payment.BankName)}</td></tr>\n");
                sb.Append("</tbody></table></div><div class=\"section-data__wrapper-right\"></div></div>\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// p may be null; the null-conditional operators below turn a missing payment into empty
        /// strings instead of throwing.
        /// </summary>
        private static string ReplaceScalars(string t, string ksefNumber, Invoice i, string fileToken)
        {
            var p = i.Body.Payment;
            // The price labels depend on every line's price basis, so they are computed once here
            // before the replacement chain.
            var priceContext = BuildPriceContext(i.Body);

            t = t.Replace("{{Invoice.KSeFNumber}}", WebUtility.HtmlEncode(ksefNumber))
                .Replace("{{Invoice.Number}}", WebUtility.HtmlEncode(i.Body.Number))
                .Replace("{{Invoice.IssueDate}}", i.Body.IssueDate.ToString("yyyy-MM-dd"))
                .Replace("{{Invoice.SaleDate}}", BuildSaleDateDisplay(i.Body))
                .Replace("{{Invoice.Currency}}", WebUtility.HtmlEncode(i.Body.Currency))
                .Replace("{{Invoice.TotalGross}}", Format(i.Body.TotalGross))
                .Replace("{{Seller.Name}}", WebUtility.HtmlEncode(i.Seller.Name))
                .Replace("{{Seller.NIP}}", WebUtility.HtmlEncode(i.Seller.NIP))
                .Replace("{{Seller.CountryCode}}", WebUtility.HtmlEncode(CountryCodeHelper.GetCountryName(i.Seller.CountryCode)))
                .Replace("{{Seller.AddressLine}}", WebUtility.HtmlEncode(i.Seller.AddressLine))
                .Replace("{{Buyer.Name}}", WebUtility.HtmlEncode(i.Buyer.Name))
                .Replace("{{Buyer.NIP}}", WebUtility.HtmlEncode(i.Buyer.NIP))
                .Replace("{{Buyer.AddressLine}}", WebUtility.HtmlEncode(i.Buyer.AddressLine))
                .Replace("{{Buyer.CountryCode}}", WebUtility.HtmlEncode(CountryCodeHelper.GetCountryName(i.Buyer.CountryCode)))
                .Replace("{{System.InfoSection}}", BuildSystemInfoSection(i.Header.SystemInfo))
                .Replace("{{Invoice.KSeFLink}}", WebUtility.HtmlEncode(BuildKsefLink(fileToken, i)))
                .Replace("{{Invoice.KSeFQr}}", BuildKsefQr(fileToken, i))
                .Replace("{{Invoice.Type}}", i.Body.Type == InvoiceType.Correction
                    ? "Faktura korygująca"
                    : "Faktura podstawowa")
                .Replace("{{Invoice.PriceNote}}", WebUtility.HtmlEncode(priceContext.PriceNote))
                .Replace("{{Invoice.UnitPriceHeader}}", WebUtility.HtmlEncode(priceContext.UnitPriceHeader))
                .Replace("{{Invoice.LineTotalHeader}}", WebUtility.HtmlEncode(priceContext.LineTotalHeader));

            // Payment
            t = t.Replace("{{Invoice.Payment.Method}}", WebUtility.HtmlEncode(p?.Method ?? string.Empty));
            // Paid is three-valued: true gives "Zapłacono", false gives "Brak zapłaty", and null
            // or no payment gives empty text.
            t = t.Replace("{{Invoice.Payment.Paid}}", p?.Paid == true ? "Zapłacono" : p?.Paid == false ? "Brak zapłaty" : string.Empty);
            t = t.Replace("{{Invoice.Payment.PaymentDate}}", p?.PaymentDate?.ToString("yyyy-MM-dd") ?? string.Empty);
            t = t.Replace("{{Invoice.Payment.DueDate}}", p?.DueDate?.ToString("yyyy-MM-dd") ?? string.Empty);
            t = t.Replace("{{Invoice.Payment.BankAccount}}", WebUtility.HtmlEncode(p?.BankAccount ?? string.Empty));
            t = t.Replace("{{Invoice.Payment.BankName}}", WebUtility.HtmlEncode(p?.BankName ?? string.Empty));

            // Correction fields are handled in BuildCorrectionSection

            return t;
        }

        /// <summary>
        /// With both period bounds S and E the result is "od S do E"; with only one bound, that
        /// date alone; with neither, the single SaleDate.
        /// </summary>
        private static string BuildSaleDateDisplay(InvoiceBody body)
        {
            if (body.SalePeriodStart.HasValue || body.SalePeriodEnd.HasValue)
            {
                var start = body.SalePeriodStart?.ToString("yyyy-MM-dd");
                var end = body.SalePeriodEnd?.ToString("yyyy-MM-dd");
                if (!string.IsNullOrWhiteSpace(start) && !string.IsNullOrWhiteSpace(end))
                {
                    return $"od {start} do {end}";
                }
                return start ?? end ?? body.SaleDate.ToString("yyyy-MM-dd");
            }
            return body.SaleDate.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// The date here is dd-MM-yyyy, unlike the yyyy-MM-dd used for display. A null seller, NIP
        /// or token leaves that path segment empty instead of throwing.
        /// </summary>
        private static string BuildKsefLink(string fileToken, Invoice invoice)
        {
            var nip = invoice.Seller?.NIP ?? string.Empty;
            var date = invoice.Body.IssueDate.ToString("dd-MM-yyyy");
            var token = fileToken ?? string.Empty;
            return $"https://qr.ksef.mf.gov.pl/invoice/{nip}/{date}/{token}";
        }

        /// <summary>
        /// Returns null for blank input or an unknown code, which lets the caller fall back to
        /// showing the raw code.
        /// </summary>
        private static string? MapPaymentMethod(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;

            return code.Trim() switch
            {
                "1" => "Gotówka",
                "2" => "Karta",
                "3" => "Bon",
                "4" => "Czek",
                "5" => "Kredyt",
                "6" => "Przelew",
                "7" => "Płatność mobilna",
                _ => null
            };
        }

        /// <summary>
        /// Encodes the same link produced by BuildKsefLink, so the QR code and the printed link
        /// always match. ECC level Q and 20 pixels per module set the error tolerance and image
        /// size; the PNG bytes become a base64 data URI for an img src, whose characters need no
        /// HTML encoding. The generator and QR data are disposed by the using declarations.
        /// </summary>
        private static string BuildKsefQr(string fileToken, Invoice invoice)
        {
            var link = BuildKsefLink(fileToken, invoice);
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(link, QRCoder.QRCodeGenerator.ECCLevel.Q);
            var png = new QRCoder.PngByteQRCode(data);
            var bytes = png.GetGraphic(20);
            var base64 = Convert.ToBase64String(bytes);
            return $"data:image/png;base64,{base64}";
        }

        /// <summary>
        /// Emits one table row per line in enumeration order; an empty sequence gives empty text.
        /// Quantity and VatRate go through Convert.ToString, so for numeric types their format
        /// follows the current thread culture rather than the pl-PL culture used by Format.
        /// </summary>
        private static string BuildLines(System.Collections.Generic.IEnumerable<InvoiceLine> lines, bool includePreviousState)
        {
            var sb = new StringBuilder();
            foreach (var l in lines)
            {
                // For corrections each row gets an eighth cell to match the "Stan przed" header:
                // "Tak" for a line marked as the pre-correction state, an empty cell otherwise.
                var previousState = includePreviousState
                    ? (l.IsPreviousState
                        ? "<td class=\"table-basic__cell table-basic__cell--to-right\">Tak</td>"
                        : "<td class=\"table-basic__cell\"></td>")
                    : string.Empty;

                sb.Append($@"<tr>
    <td class=""table-basic__cell"">{l.LineNumber}</td>
    <td class=""table-basic__cell"">{WebUtility.HtmlEncode(l.Name)}</td>
    <td class=""table-basic__cell table-basic__cell--to-right"">{Format(l.DisplayUnitPrice)}</td>
    <td class=""table-basic__cell table-basic__cell--to-right"">{WebUtility.HtmlEncode(Convert.ToString(l.Quantity))}</td>
    <td class=""table-basic__cell"">{WebUtility.HtmlEncode(l.Unit)}</td>
    <td class=""table-basic__cell"">{WebUtility.HtmlEncode(Convert.ToString(l.VatRate))}</td>
    <td class=""table-basic__cell table-basic__cell--to-right"">{Format(l.DisplayLineValue)}</td>
    {previousState}
</tr>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Row numbers come from the local counter starting at 1, not from the data, so two
        /// summaries give 1 and 2 whatever rates they hold.
        /// </summary>
        private static string BuildVatSummary(System.Collections.Generic.IEnumerable<VatSummary> vats)
        {
            var sb = new StringBuilder();
            int ord = 1;
            foreach (var v in vats)
            {
                sb.Append($@"<tr>
    <td class=""table-basic__cell"">{ord++}</td>
    <td class=""table-basic__cell"">{WebUtility.HtmlEncode(Convert.ToString(v.VatRate))}</td>
    <td class=""table-basic__cell table-basic__cell--to-right"">{Format(v.Net)}</td>
    <td class=""table-basic__cell table-basic__cell--to-right"">{Format(v.Vat)}</td>
    <td class=""table-basic__cell table-basic__cell--to-right"">{Format(v.Gross)}</td>
</tr>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// N2 with pl-PL uses a decimal comma and a space-like group separator, so 1234.5 becomes
        /// "1 234,50". A new CultureInfo is created on each call.
        /// </summary>
        private static string Format(decimal value) =>
            value.ToString("N2", new System.Globalization.CultureInfo("pl-PL"));

        /// <summary>
        /// Email and phone are trimmed and encoded first; if both are blank the whole block,
        /// heading included, is omitted. The trailing empty span adds spacing after the block.
        /// </summary>
        private static string BuildContactSection(Party? p)
        {
            if (p == null) return string.Empty;
            var email = string.IsNullOrWhiteSpace(p.Email) ? null : WebUtility.HtmlEncode(p.Email.Trim());
            var phone = string.IsNullOrWhiteSpace(p.Phone) ? null : WebUtility.HtmlEncode(p.Phone.Trim());
            if (email == null && phone == null) return string.Empty;

            var sb = new StringBuilder();
            sb.Append("<span class=\"label-data-info label-data-info--vertical-space\">\n");
            sb.Append("<span class=\"label-data-info--header\">Dane kontaktowe</span>\n");
            sb.Append("</span>\n");
            if (email != null)
            {
                sb.Append("<span class=\"label-data-info\">\n");
                sb.Append("<span class=\"label-data-info--value3\">E-mail:</span>\n");
                sb.Append($"<span class=\"label-data-info--value\">{email}</span>\n");
                sb.Append("</span>\n");
            }
            if (phone != null)
            {
                sb.Append("<span class=\"label-data-info\">\n");
                sb.Append("<span class=\"label-data-info--value3\">Tel.:</span>\n");
                sb.Append($"<span class=\"label-data-info--value\">{phone}</span>\n");
                sb.Append("</span>\n");
            }
            sb.Append("<span class=\"label-data-info label-data-info--bottom-space\"></span>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Blank or null system info yields empty text, so the "Wytworzona w:" row disappears from
        /// the page.
        /// </summary>
        private static string BuildSystemInfoSection(string? systemInfo)
        {
            if (string.IsNullOrWhiteSpace(systemInfo))
                return string.Empty;

            return $@"<div class=""section-data"">
    <span class=""label-data-info"">
        <span class=""label-data-info--name"">Wytworzona w:</span>
        <span class=""label-data-info--value"">{WebUtility.HtmlEncode(systemInfo)}</span>
    </span>
</div>";
        }

        /// <summary>
        /// Collects the distinct price bases of all lines: [Net, Net] reduces to [Net] and selects
        /// net labels, [Gross] selects gross labels, while [Net, Gross], or no lines at all (count
        /// 0), selects the neutral mixed labels. Currency is inserted raw here and encoded later by
        /// ReplaceScalars.
        /// </summary>
        private static PriceContext BuildPriceContext(InvoiceBody body)
        {
            var priceBases = body.Lines
                .Select(l => l.PriceBase)
                .Distinct()
                .ToList();

            var allNet = priceBases.Count == 1 && priceBases[0] == PriceCalculation.Net;
            var allGross = priceBases.Count == 1 && priceBases[0] == PriceCalculation.Gross;

            if (allNet)
            {
                return new PriceContext(
                    $"Faktura wystawiona w cenach netto w walucie {body.Currency}",
                    "Cena jedn. netto",
                    "Wartość sprzedaży netto");
            }

            if (allGross)
            {
                return new PriceContext(
                    $"Faktura wystawiona w cenach brutto w walucie {body.Currency}",
                    "Cena jedn. brutto",
                    "Wartość sprzedaży brutto");
            }

            return new PriceContext(
                $"Faktura zawiera pozycje netto i brutto w walucie {body.Currency}",
                "Cena jedn.",
                "Wartość sprzedaży");
        }

        /// <summary>
        /// Carries the note and two column headers as plain text; the caller HTML-encodes each
        /// before inserting it.
        /// </summary>
        private sealed record PriceContext(
            string PriceNote,
            string UnitPriceHeader,
            string LineTotalHeader);
    }
}
