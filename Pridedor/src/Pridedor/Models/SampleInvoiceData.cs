/*
 * Holds twenty fixed invoice summaries and a flag that is fixed at false. Each entry is built
 * once, when the type initializes, by passing its identifying text, issue date, net and VAT
 * amounts and currency to the private Create helper. Create derives everything else: the later
 * processing dates as fixed offsets from the issue date, the gross total, the buyer identifier
 * type, the invoicing mode and a hash string. Because of this the rows stay internally consistent
 * without repeating those values on each line.
 */
using KSeF.Client.Core.Models.Invoices;

namespace Pridedor.Models;

public static class SampleInvoiceData
{
    /// <summary>
    /// Get-only with an initializer, so its value is set once when the type initializes and no code
    /// can change it at run time; turning samples on means editing this line.
    /// </summary>
    public static bool UseSampleInvoices { get; } = false;

    /// <summary>
    /// Entries keep the order written here; eighteen use PLN and two use EUR. The amounts are
    /// decimal literals, so net and VAT sums stay exact without floating-point rounding.
    /// IReadOnlyList stops callers adding or removing entries through this property, but every
    /// caller gets the same InvoiceSummary instances.
    /// </summary>
    public static IReadOnlyList<InvoiceSummary> Invoices { get; } =
    [
        Create("FV/001/05/2026", "713526050100000000000000000000001", "Acme Poligrafia Sp. z o.o.", "5211001001", "Nordic Retail Sp. z o.o.", "5252002002", new DateTimeOffset(2026, 5, 2, 0, 0, 0, TimeSpan.Zero), 1_240.00m, 285.20m, "PLN"),
        Create("FV/002/05/2026", "713526050200000000000000000000002", "CyberX Corp S.A.", "5273003003", "Madera Studio Sp. z o.o.", "5214004004", new DateTimeOffset(2026, 5, 3, 0, 0, 0, TimeSpan.Zero), 3_820.50m, 878.72m, "PLN"),
        Create("FV/003/05/2026", "713526050400000000000000000000003", "Dystrybucja Oken Sp. z o.o.", "5225005005", "Vistula Trade S.A.", "5266006006", new DateTimeOffset(2026, 5, 6, 0, 0, 0, TimeSpan.Zero), 980.00m, 225.40m, "PLN"),
        Create("FV/004/05/2026", "713526050500000000000000000000004", "Kryptonit Services Sp. z o.o.", "5257007007", "Baltic Foods Sp. z o.o.", "5278008008", new DateTimeOffset(2026, 5, 5, 0, 0, 0, TimeSpan.Zero), 7_150.00m, 1_644.50m, "PLN"),
        Create("FV/005/05/2026", "713526050600000000000000000000005", "Ambler Consulting Sp. z o.o.", "5299009009", "Solaris Market Sp. z o.o.", "5210110110", new DateTimeOffset(2026, 5, 3, 0, 0, 0, TimeSpan.Zero), 465.00m, 106.95m, "EUR"),
        Create("FV/006/05/2026", "713526050800000000000000000000006", "Novit Print S.A.", "5220220220", "Mango Labs Sp. z o.o.", "5230330330", new DateTimeOffset(2026, 5, 9, 0, 0, 0, TimeSpan.Zero), 1_599.90m, 367.98m, "PLN"),
        Create("FV/007/05/2026", "713526051000000000000000000000007", "Helio Marketing Sp. z o.o.", "5240440440", "Orion Parts Sp. z o.o.", "5250550550", new DateTimeOffset(2026, 6, 9, 0, 0, 0, TimeSpan.Zero), 2_290.00m, 526.70m, "PLN"),
        Create("FV/008/05/2026", "713526051200000000000000000000008", "Promocja i Reklama Sp. z o.o.", "5260660660", "Luna Design Sp. z o.o.", "5270770770", new DateTimeOffset(2026, 6, 4, 0, 0, 0, TimeSpan.Zero), 8_450.00m, 1_943.50m, "PLN"),
        Create("FV/009/05/2026", "713526051300000000000000000000009", "Titani Telecom S.A.", "5280880880", "Aster Shop Sp. z o.o.", "5290990990", new DateTimeOffset(2026, 6, 7, 0, 0, 0, TimeSpan.Zero), 320.00m, 73.60m, "PLN"),
        Create("FV/010/05/2026", "713526051500000000000000000000010", "Delta Energia Sp. z o.o.", "5211111111", "Koral Export Sp. z o.o.", "5222222222", new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero), 11_900.00m, 2_737.00m, "PLN"),
        Create("FV/011/05/2026", "713526051700000000000000000000011", "Chmura i Systemy Sp. z o.o.", "5233333333", "Rondo Services Sp. z o.o.", "5244444444", new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero), 740.00m, 170.20m, "PLN"),
        Create("FV/012/05/2026", "713526051900000000000000000000012", "Atlas Prasa Sp. z o.o.", "5255555555", "Prisma Clinic Sp. z o.o.", "5266666666", new DateTimeOffset(2026, 6, 6, 0, 0, 0, TimeSpan.Zero), 2_580.00m, 593.40m, "PLN"),
        Create("FV/013/05/2026", "713526052000000000000000000000013", "Media i Prasa Sp. z o.o.", "5277777777", "Vector Tools S.A.", "5288888888", new DateTimeOffset(2026, 6, 2, 0, 0, 0, TimeSpan.Zero), 1_360.00m, 312.80m, "PLN"),
        Create("FV/014/05/2026", "713526052200000000000000000000014", "Kotlin Transport Sp. z o.o.", "5291231231", "City Books Sp. z o.o.", "5212341234", new DateTimeOffset(2026, 6, 8, 0, 0, 0, TimeSpan.Zero), 6_040.00m, 1_389.20m, "PLN"),
        Create("FV/015/05/2026", "713526052300000000000000000000015", "Ubex Legal Sp. z o.o.", "5223452344", "Cedar House Sp. z o.o.", "5234563456", new DateTimeOffset(2026, 6, 5, 0, 0, 0, TimeSpan.Zero), 1_990.00m, 457.70m, "EUR"),
        Create("FV/016/05/2026", "713526052500000000000000000000016", "Brightlight Media S.A.", "5245674563", "Ferro Market Sp. z o.o.", "5256785678", new DateTimeOffset(2026, 6, 25, 0, 0, 0, TimeSpan.Zero), 425.00m, 97.75m, "PLN"),
        Create("FV/017/05/2026", "713526052700000000000000000000017", "Rib Software Sp. z o.o.", "5267896782", "Horizon Apps Sp. z o.o.", "5278907890", new DateTimeOffset(2026, 6, 3, 0, 0, 0, TimeSpan.Zero), 9_800.00m, 2_254.00m, "PLN"),
        Create("FV/018/05/2026", "713526052800000000000000000000018", "Akrod Manufacturing Sp. z o.o.", "5289018901", "Intra Medical Sp. z o.o.", "5290129012", new DateTimeOffset(2026, 6, 2, 0, 0, 0, TimeSpan.Zero), 1_125.00m, 258.75m, "PLN"),
        Create("FV/019/05/2026", "713526052900000000000000000000019", "Części Zamienne S.A.", "5211351351", "Jantar Hotels Sp. z o.o.", "5222462462", new DateTimeOffset(2026, 6, 29, 0, 0, 0, TimeSpan.Zero), 3_475.25m, 799.31m, "PLN"),
        Create("FV/020/05/2026", "713526053100000000000000000000020", "Analiza Danych Sp. z o.o.", "5233573573", "Kappa Trade Sp. z o.o.", "5244684684", new DateTimeOffset(2026, 6, 2, 0, 0, 0, TimeSpan.Zero), 15_200.00m, 3_496.00m, "PLN")
    ];

    /// <summary>
    /// Every argument is positional, and both names and both NIPs are plain strings, so swapping
    /// seller and buyer values in a row above still compiles but produces wrong data.
    /// </summary>
    private static InvoiceSummary Create(
        string invoiceNumber,
        string ksefNumber,
        string sellerName,
        string sellerNip,
        string buyerName,
        string buyerNip,
        DateTimeOffset issueDate,
        decimal netAmount,
        decimal vatAmount,
        string currency)
    {
        // The offsets keep the issue date's offset. An issue date at midnight UTC on day D gives
        // invoicing at D+1 00:00, acquisition at D+1 02:00 and permanent storage at D+2 00:00.
        // GrossAmount is computed, not passed: for example 1,240.00 net plus 285.20 VAT gives
        // 1,525.20. The buyer is always tagged as identified by NIP and the mode is always Online.
        // InvoiceHash is the KSeF number prefixed with "sample-", so hashes stay distinct as long
        // as the KSeF numbers do.
        return new InvoiceSummary
        {
            InvoiceNumber = invoiceNumber,
            KsefNumber = ksefNumber,
            IssueDate = issueDate,
            InvoicingDate = issueDate.AddDays(1),
            AcquisitionDate = issueDate.AddDays(1).AddHours(2),
            PermanentStorageDate = issueDate.AddDays(2),
            Seller = new Seller
            {
                Name = sellerName,
                Nip = sellerNip
            },
            Buyer = new Buyer
            {
                Name = buyerName,
                Identifier = new BuyerIdentifier
                {
                    Type = BuyerIdentifierType.Nip,
                    Value = buyerNip
                }
            },
            NetAmount = netAmount,
            VatAmount = vatAmount,
            GrossAmount = netAmount + vatAmount,
            Currency = currency,
            InvoicingMode = InvoicingMode.Online,
            InvoiceHash = "sample-" + ksefNumber
        };
    }
}
