/*
 * Holds the header data, totals, lines and VAT summaries of one invoice, and turns its payment and
 * order details into XML elements in the Fa3XmlWriter namespace. BuildPayment reads the mutable
 * Payment object together with the issue date and seller account that the caller passes in.
 * BuildTransactionConditions reads only the order fields. Neither method touches Lines or
 * VatSummaries. Child elements are appended in the order the code adds them, and that order is the
 * order they take in the output document.
 */
using Pridedor.Invoices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Pridedor.Rendering.Models.InvoiceModel
{
    public class InvoiceBody
    {

        public required string Currency { get; init; }//waluta
        public required InvoiceType Type { get; init; }//type przyjmuje wartości z enuma
        public required DateTime IssueDate { get; init; }//data wystawienia 
        public required string Number { get; init; }//numer Faktury
        public required DateTime SaleDate { get; init; }//data sprzedaży
        public DateTime? SalePeriodStart { get; init; }//data rozpoczęcia okresu fakturowania
        public DateTime? SalePeriodEnd { get; init; }//data zakończenia okresu fakturowania
        public required decimal TotalNet { get; init; }//suma wiersza netto
        public required decimal TotalVat { get; init; }//suma wierszu VAT
        public required decimal TotalGross { get; init; }//suma wiersza brutto
        public decimal? ExchangeRate { get; init; }//kurs waluty
        public bool SplitPayment { get; init; }//podzielona płatność
        public string? OrderNumber { get; init; }//numer zamówienia
        public DateTime? OrderDate { get; init; }//daty zamówienia
        public PaymentInfo? Payment { get; set; }//informacje o płatnościach
        public CorrectionInfo? Correction { get; set; }//informacje o korekcie faktury 

        /// <summary>
        /// Get-only and created empty, so callers fill the lines and VAT summaries by adding to
        /// these lists, not by replacing them.
        /// </summary>
        public List<InvoiceLine> Lines { get; } = [];
        public List<VatSummary> VatSummaries { get;  } = [];

        /// <summary>
        /// Returns null when there is no Payment or when none of the branches below added a child;
        /// issueDate stands in wherever PaymentDate is missing.
        /// </summary>
        public XElement? BuildPayment(DateTime issueDate, BankAccountInfo? sellerBankAccount)
        {
            if (Payment == null)
            {
                return null;
            }

            var elements = new XElement(Fa3XmlWriter.Tns + "Platnosc");

            // Paid is nullable, so only an explicit true marks full payment. A null or false Paid
            // falls through to the partial-payment check, which needs a PaidAmount above zero; a
            // PaidAmount of 0 or null adds nothing here.
            if (Payment.Paid == true)
            {
                elements.Add(
                    Fa3XmlWriter.El("Zaplacono", 1),
                    Fa3XmlWriter.El("DataZaplaty", Fa3XmlWriter.Date(Payment.PaymentDate ?? issueDate))
                );
            }
            else if (Payment.PaidAmount is > 0)
            {
                elements.Add(
                    Fa3XmlWriter.El("ZnacznikZaplatyCzesciowej", 1),
                    new XElement(Fa3XmlWriter.Tns + "ZaplataCzesciowa",
                        Fa3XmlWriter.El("KwotaZaplatyCzesciowej", Fa3XmlWriter.Money(Payment.PaidAmount.Value)),
                        Fa3XmlWriter.El("DataZaplatyCzesciowej", Fa3XmlWriter.Date(Payment.PaymentDate ?? issueDate)),
                        Fa3XmlWriter.OptionalEl("FormaPlatnosci", GetPaymentMethodCode(Payment.Method)?.ToString()
                    ))
                );
            }

            // A due date is written only when the invoice is not marked fully paid, so Paid true
            // together with a DueDate leaves the due date out.
            if (Payment.Paid != true && Payment.DueDate != null)
            {
                elements.Add(new XElement(Fa3XmlWriter.Tns + "TerminPlatnosci", 
                    Fa3XmlWriter.El("Termin", Fa3XmlWriter.Date(Payment.DueDate.Value))));
            }

            // An unknown or null method string maps to null and adds no FormaPlatnosci element.
            // When a partial payment is recorded, the same code is also written inside
            // ZaplataCzesciowa above.
            if (GetPaymentMethodCode(Payment.Method) is { } paymentMethod)
            {
                elements.Add(Fa3XmlWriter.El("FormaPlatnosci", paymentMethod));
            }

            // The whole bank block depends on a non-blank account number. Whitespace is removed
            // before writing, e.g. 'PL 61 1090 1014' becomes 'PL6110901014'; SWIFT, bank name and
            // description go to OptionalEl as given.
            if (!string.IsNullOrWhiteSpace(sellerBankAccount?.AccountNumber))
            {
                elements.Add
                (
                    new XElement(Fa3XmlWriter.Tns + "RachunekBankowy",
                        Fa3XmlWriter.El("NrRB", Regex.Replace(sellerBankAccount.AccountNumber, @"\s", string.Empty)),
                        Fa3XmlWriter.OptionalEl("SWIFT", sellerBankAccount.Swift),
                        Fa3XmlWriter.OptionalEl("NazwaBanku", sellerBankAccount.BankName),
                        Fa3XmlWriter.OptionalEl("OpisRachunku", sellerBankAccount.Description)
                    )
                );
            }

            // HasElements is false when every branch was skipped, e.g. Paid null, no PaidAmount,
            // no DueDate, an unrecognised method and no account. The caller then gets null instead
            // of an empty Platnosc.
            return elements.HasElements ? elements : null;
        }

        /// <summary>
        /// Always builds WarunkiTransakcji with a Zamowienia child, whether or not OrderDate or
        /// OrderNumber is set.
        /// </summary>
        public XElement? BuildTransactionConditions()
        {
            return new XElement(Fa3XmlWriter.Tns + "WarunkiTransakcji", new XElement(
                Fa3XmlWriter.Tns + "Zamowienia",
                    Fa3XmlWriter.OptionalEl("DataZamowienia", OrderDate.HasValue ? Fa3XmlWriter.Date(OrderDate.Value) : null),
                    Fa3XmlWriter.OptionalEl("NrZamowienia", OrderNumber)
                )
            );
        }

        /// <summary>
        /// Accepts either the Polish method name or its digit as text and returns the matching code
        /// 1 to 7. Matching is exact and case-sensitive, so 'przelew' or ' 6' gives null.
        /// </summary>
        private static int? GetPaymentMethodCode(string? method) => method switch
        {
            "Gotówka" or "1" => 1,
            "Karta płatnicza" or "2" => 2,
            "Bon" or "3" => 3,
            "Czek" or "4" => 4,
            "Kredyt" or "5" => 5,
            "Przelew" or "6" => 6,
            "Płatność mobilna" or "7" => 7,
            _ => null
        };
    }
}
