/*
 * Send step states, covering sending, pending status, acceptance, rejection, timeouts and
 * failures.
 */
namespace Pridedor.ViewModels.InvoiceCreation
{
    public enum SendStepState
    {
        Sending,
        Sent,
        SendingTakingTooLong,
        PendingStatus,
        PendingTimeExceeded,
        Accepted,
        Rejected,
        PendingStatusFailed,
        SendingFailed
    }
}
