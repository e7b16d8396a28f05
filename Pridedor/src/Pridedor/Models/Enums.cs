/*
 * Enumerations for sale or purchase mode, sent invoice outcome and time frame, with Display names
 * giving Polish labels.
 */
using System.ComponentModel.DataAnnotations;

namespace Pridedor.Models
{
    public enum ModeType
    {
        [Display(Name = "Sprzedaż")] Sale,
        [Display(Name = "Zakup")] Purchase

    }
    /// <summary>
    /// SentInvoiceState has no Display names, unlike the other two enums.
    /// </summary>
    public enum SentInvoiceState
    {
        Processing,
        Accepted,
        Rejected
    }
    public enum TimeFrameType
    {
        [Display(Name = "Bieżący miesiąc")] CurrentMonth,
        [Display(Name = "Poprzedni miesiąc")] PreviousMonth,
        [Display(Name = "Inny")] Custom
    }
}
