/*
 * A fixed list of payment-term choices with display labels. Only the DaysAfterIssue entries carry
 * a day count, and the others leave Days null.
 */
namespace KSeFLibrary.Core.Invoices.Models.InvoiceModel
{
    public sealed record PaymentTermOption(
    string Label,
    PaymentTermKind Kind,
    int? Days = null)
    {
        public static IReadOnlyList<PaymentTermOption> All { get; } =
        [

            new PaymentTermOption("wybierz datę",   PaymentTermKind.CustomDate),
            new PaymentTermOption("7 dni",    PaymentTermKind.DaysAfterIssue,   Days: 7),
            new PaymentTermOption("14 dni",   PaymentTermKind.DaysAfterIssue,   Days: 14),
            new PaymentTermOption("21 dni",   PaymentTermKind.DaysAfterIssue,   Days: 21),
            new PaymentTermOption("30 dni",   PaymentTermKind.DaysAfterIssue,   Days: 30),
            new PaymentTermOption("45 dni",   PaymentTermKind.DaysAfterIssue,   Days: 45),
            new PaymentTermOption("60 dni",   PaymentTermKind.DaysAfterIssue,   Days: 60),
            new PaymentTermOption("90 dni",   PaymentTermKind.DaysAfterIssue,   Days: 90),
            new PaymentTermOption("dzisiaj",      PaymentTermKind.Today),
        ];

        /// <summary>
        /// The default is the third entry of All, the 14-day term. Reordering All changes which
        /// option is the default.
        /// </summary>
        public static PaymentTermOption Default => All[2];

        /// <summary>
        /// Any text display of an option shows its Label.
        /// </summary>
        public override string ToString() => Label;
    }
}
