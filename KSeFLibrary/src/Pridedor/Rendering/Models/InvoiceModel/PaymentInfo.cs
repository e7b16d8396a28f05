/*
 * Holds payment state read by InvoiceBody.BuildPayment; a null Paid counts as not paid there.
 */
namespace Pridedor.Rendering.Models.InvoiceModel
{
    public class PaymentInfo
    {
        public bool? Paid { get; set; }
        public decimal? PaidAmount { get; set; }
        public DateTime? PaymentDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Method { get; set; }
    }
}
