/*
 * Outcome of an invoice send: success carries a KSeF number, failure an error message, each built
 * by its factory.
 */
namespace Pridedor.Services;

using System;

[Obsolete]
public sealed record InvoiceSendResult(bool IsSuccess, string? KsefNumber, string? ErrorMessage)
{
    public static InvoiceSendResult Success(string ksefNumber) => new(true, ksefNumber, null);

    public static InvoiceSendResult Failure(string errorMessage) => new(false, null, errorMessage);
}
