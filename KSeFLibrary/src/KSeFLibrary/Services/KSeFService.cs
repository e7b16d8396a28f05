/*
 * Sends invoices to KSeF and follows them until KSeF reports an outcome. SendInvoice gets an
 * access token from the auth service and an open session from the session service, then encrypts
 * the XML with the session's symmetric key and posts it. It then polls the invoice status with the
 * same credentials. If the post is rejected because the token is unauthorized or the session is
 * closed, both caches for the NIP are cleared and the send is tried once more. Each stage is
 * reported through an optional IProgress. ResolveInvoiceFromInvoiceNo works the other way: it
 * pages through online sessions, then batch sessions, in a date window, and searches their
 * invoices by invoice number.
 */
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeFLibrary;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Invoices.Models;
using KSeFLibrary.Core.Interfaces;
using KSeFLibrary.Rendering;
using Microsoft.Extensions.Logging;

namespace KSeFLibrary.Services;

public class KSeFService
{
    private readonly ICryptographyService _cryptographyService;
    private readonly IKSeFAuthService _kSeFAuthService;
    private readonly KSeFSessionService _sessionService;
    private readonly IKSeFClient _kSeFClient;
    private readonly ILogger<KSeFService> _logger;
    const SystemCode DefaultSystemCode = SystemCode.FA3;
    const string DefaultSchemaVersion = "1-0E";
    const string DefaultFormCodeValue = "FA";
    const int SleepTime = 1000;
    /// <summary>
    /// Upper bound of the status polling window in GetInvoiceStatus. With SleepTime of 1000 ms
    /// between polls, this allows at most about fifteen requests, fewer when requests are slow.
    /// </summary>
    const int RefreshInvoiceStatusSecondsTimeout = 15;
    /// <summary>
    /// IsSessionClosed treats only this session status code as open; any other code, including a
    /// missing status, counts as closed.
    /// </summary>
    const int SessionOpenStatusCode = 100;
    /// <summary>
    /// Together with 150 below, these are the invoice codes IsProcessing treats as unfinished. The
    /// value 100 is also returned as the failure code when polling ends with no status at all.
    /// </summary>
    const int StatusProcessing = 100;
    const int StatusProcessingInProgress = 150;
    
    public KSeFService(
        IKSeFClient kSeFClient,
        KSeFSessionService sessionService,
        IKSeFAuthService kSeFAuthService,
        ICryptographyService cryptographyService,
        InvoiceOperations invoiceOperations,
        ILogger<KSeFService> logger)
    {
        _cryptographyService = cryptographyService ?? throw new ArgumentNullException(nameof(cryptographyService));
        _kSeFAuthService = kSeFAuthService ?? throw new ArgumentNullException(nameof(kSeFAuthService));
        _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        InvoiceOperations = invoiceOperations ?? throw new ArgumentNullException(nameof(invoiceOperations));
        _kSeFClient = kSeFClient ?? throw new ArgumentNullException(nameof(kSeFClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    
    /// <summary>
    /// Sends invoice to KSeF (KSeF API authentication is managed internally).
    /// Retries once with fresh authentication and session if the cached ones are rejected.
    /// </summary>
    public async Task<InvoiceResultStatus> SendInvoice(
        CredentialsData credentials,
        byte[] invoiceContent,
        IProgress<InvoiceSendProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Reported before any network call, so a consumer sees Sending even when getting the token
        // fails.
        progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.Sending));

        InvoiceSubmission submission;
        try
        {
            // Passing true allows exactly one retry inside SendToSession; that retry passes false.
            submission = await SendToSession(credentials, invoiceContent, true, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only failures of the send itself are reported as SendingFailed. Cancellation skips
            // this report and propagates unchanged.
            progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.SendingFailed, Message: ex.Message));
            throw;
        }

        // Status polling sits outside the try, so its failures are reported by GetInvoiceStatus as
        // PendingStatusFailed rather than SendingFailed.
        return await GetInvoiceStatus(credentials, submission, progress, cancellationToken)
            .ConfigureAwait(false);
    }
    
    /// <summary>
    /// Gets status of submitted invoice.
    /// </summary>
    /// <param name="credentials">Credentials used to authenticate and get KSeF access token.</param>
    /// <param name="submission">KSeF session and invoice reference numbers returned after invoice submission.</param>
    /// <param name="progress">Callback with progress update.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task<InvoiceResultStatus> GetInvoiceStatus(CredentialsData credentials, InvoiceSubmission submission, IProgress<InvoiceSendProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The token is fetched once, and every poll in the window reuses it.
        return WithAccessToken<InvoiceResultStatus>(
            credentials,
            async accessToken =>
            {
                // Wait for processing
                var startTime = DateTime.UtcNow;
                var timeout = TimeSpan.FromSeconds(RefreshInvoiceStatusSecondsTimeout);

                progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.PendingStatus, submission));

                SessionInvoice? result;
                try
                {
                    // A do-while always makes at least one status request, even if the window has
                    // already passed.
                    do
                    {
                        result = await _kSeFClient.GetSessionInvoiceAsync(
                            submission.SessionReferenceNumber,
                            submission.InvoiceReferenceNumber,
                            accessToken,
                            cancellationToken).ConfigureAwait(false);

                        if (!IsProcessing(result.Status))
                        {
                            // Leaving before the delay means a finished status returns at once,
                            // without waiting another second.
                            break;
                        }

                        // The delay observes the cancellation token. The
                        // OperationCanceledException it throws is not caught by the filter below,
                        // so cancellation is not reported as a failure.
                        await Task.Delay(SleepTime, cancellationToken).ConfigureAwait(false);
                    } while (IsProcessing(result.Status) && DateTime.UtcNow - startTime < timeout);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.PendingStatusFailed, submission, Message: ex.Message));
                    throw;
                }

                if (result?.Status?.Code == 200)
                {
                    progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.Accepted, submission, result.KsefNumber));
                    return InvoiceResultStatus.Success(submission.SessionReferenceNumber, result.KsefNumber, result.InvoiceHash, result.Status);
                }
                // An invoice still processing when the window ends yields a failure result, not an
                // exception. The same InvoiceSubmission can be passed to GetInvoiceStatus again
                // later to keep polling.
                if (IsProcessing(result?.Status))
                {
                    progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.PendingStatusFailed, submission, Message: result?.Status?.Description));
                    return result?.Status is not null ? InvoiceResultStatus.Failure(result.Status) : InvoiceResultStatus.Failure(StatusProcessing, "Faktura jest nadal przetwarzana przez KSeF.");
                }

                // We got invoice and status of failed
                if (result?.Status is not null)
                {
                    _logger.LogError("Invoice was rejected: {ErrName}: {StatusCode} - {StatusDescription}", result.Status.Description, result.Status.Code, result.Status.Details);
                    // string.Contains here is ordinal and case-sensitive, so only this exact
                    // lowercase fragment clears the details.
                    if (result.Status.Description.Contains("semantyki"))
                    {
                        // This error means that the XML couldn't be mapped to our model by KSeF API, no point in printing details, this is internal
                        result.Status.Details = [];
                    }

                    progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.Rejected, submission, Message: result.Status.Description));

                    return InvoiceResultStatus.Failure(result.Status);
                }
                progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.Rejected, submission, Message: "Unknown ksef api error"));

                return InvoiceResultStatus.Failure(1, "Unknown ksef api error");
            }
        );
    }

    /// <summary>
    /// Exposed as passed to the constructor, for invoice work outside the send path.
    /// </summary>
    public InvoiceOperations InvoiceOperations { get; }

    /// <summary>
    /// Clears cached access tokens, refresh tokens and authentication sessions when doing multiple things at once
    /// consider locking on the same instance so it doesn't refresh uneccessarily due to task interruptions
    /// </summary>
    public async Task InvalidateCache(string nip)
    {
        // Clears both caches for the NIP, so the next token request and the next session request
        // cannot reuse cached entries.
        await _kSeFAuthService.Clear(nip).ConfigureAwait(false);
        await _sessionService.Clear(nip).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an encrypted invoice to the KSeF session, retrying once with fresh authentication and session
    /// if the cached ones are rejected (non-rate-limit API exception usually caused by expired/revoked cached data).
    /// </summary>
    /// <param name="allowRetry">When false, the initial error is rethrown immediately.</param>
    private async Task<InvoiceSubmission> SendToSession(
        CredentialsData credentials,
        byte[] invoiceContent,
        bool allowRetry,
        IProgress<InvoiceSendProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Retrieve token
        var accessToken = await _kSeFAuthService.Get(credentials).ConfigureAwait(false);

        // Only the NIP is logged, never the token.
        _logger.LogDebug("Got access token for NIP {Nip}", credentials.Nip);

        // Ensure session
        var session = await _sessionService.Get(credentials).ConfigureAwait(false);
        // A session without encryption data or a reference number cannot be used.
        // InvalidOperationException is not a KsefApiException, so this case bypasses the retry
        // below.
        var encryption = session.Encryption ?? throw new InvalidOperationException("Failed to get session encryption");
        var sessionReferenceNumber = session.ReferenceNumber ?? throw new InvalidOperationException("Failed to get session reference number");

        _logger.LogDebug("Using KSeF session {ReferenceNumber} for NIP {Nip}", sessionReferenceNumber, credentials.Nip);

        // Encryption runs before the try, so a cryptography failure propagates without a retry.
        var sendRequest = PrepareEncryptedInvoiceRequest(invoiceContent, encryption);
        try
        {
            var sentInvoice = await _kSeFClient
                .SendOnlineSessionInvoiceAsync(sendRequest, sessionReferenceNumber, accessToken, cancellationToken)
                .ConfigureAwait(false);

            _logger.LogDebug("Invoice submitted to KSeF session {ReferenceNumber}", sessionReferenceNumber);

            // GetInvoiceStatus needs both reference numbers, because invoice status is looked up
            // within its session.
            var submission = new InvoiceSubmission(sessionReferenceNumber, sentInvoice.ReferenceNumber);
            progress?.Report(new InvoiceSendProgress(InvoiceSendStatus.Sent, submission));
            return submission;
        }
        catch (KsefApiException e) when (allowRetry && e is not KsefRateLimitException)
        {
            // Retry only if the API answered 401 or the session is no longer open. Any other API
            // error, such as a rejected request, is rethrown as is. For a 401 the short-circuit
            // skips the extra session status call.
            if (e.StatusCode != System.Net.HttpStatusCode.Unauthorized && !await IsSessionClosed(sessionReferenceNumber, accessToken, cancellationToken).ConfigureAwait(false))
            {
                throw;
            }

            _logger.LogWarning(e, "Cached KSeF access token or session {ReferenceNumber} for NIP {Nip} was rejected, retrying with fresh ones", sessionReferenceNumber, credentials.Nip);
            await InvalidateCache(credentials.Nip).ConfigureAwait(false);
            // Recursing with allowRetry false means a second rejection propagates, so at most two
            // send attempts are made.
            return await SendToSession(credentials, invoiceContent, false, progress, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<bool> IsSessionClosed(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default)
    {
        try
        {
            var status = await _kSeFClient
                .GetSessionStatusAsync(sessionReferenceNumber, accessToken, cancellationToken)
                .ConfigureAwait(false);

            // Example: a status code of 200 or a null Status both differ from 100, so both count
            // as closed and allow the retry.
            return status.Status?.Code != SessionOpenStatusCode;
        }
        catch (KsefApiException)
        {
            // The session status itself can no longer be retrieved, which means the session is gone/invalidated
            return true;
        }
    }

    /// <summary>
    /// A null status counts as still processing, so polling continues until the window ends rather
    /// than stopping at a missing status.
    /// </summary>
    private static bool IsProcessing(InvoiceStatusInfo? status) =>
        status is null || status.Code is StatusProcessing or StatusProcessingInProgress;

    /// <summary>
    /// The token is fetched each time this runs, so the action always gets the auth service's
    /// current token.
    /// </summary>
    private async Task<T> WithAccessToken<T>(
        CredentialsData credentials,
        Func<string, Task<T>> action)
    {
        var accessToken = await _kSeFAuthService.Get(credentials).ConfigureAwait(false);
        return await action(accessToken).ConfigureAwait(false);
    }

    // Polls the session status until the successful invoice count is available or the timeout passes
    private async Task<SessionStatusResponse?> GetSessionStatusUntilInvoiceCountAvailableAsync(string sessionReferenceNumber, string token)
    {
        var startTime = DateTime.UtcNow;
        var timeout = TimeSpan.FromMinutes(2);
        SessionStatusResponse? statusResponse;
        do
        {
            statusResponse = await _kSeFClient
                .GetSessionStatusAsync(sessionReferenceNumber, token).ConfigureAwait(false);

            // The delay follows every poll, including the last, so the result arrives at least one
            // second after KSeF answered. After two minutes, the last response is returned even if
            // its invoice count is still missing.
            await Task.Delay(SleepTime).ConfigureAwait(false);
        } while (!statusResponse.SuccessfulInvoiceCount.HasValue && DateTime.UtcNow - startTime < timeout);

        return statusResponse;
    }

    private OpenOnlineSessionRequest BuildOpenSessionRequest(EncryptionData encryptionData)
    {
        // The form code is built from the FA3 system code, schema version and form value
        // constants. The encrypted key and IV come from the same EncryptionData whose CipherKey
        // and CipherIv encrypt the invoices.
        return OpenOnlineSessionRequestBuilder
            .Create()
            .WithFormCode(systemCode: DefaultSystemCode.GetSystemCode(), schemaVersion: DefaultSchemaVersion, value: DefaultFormCodeValue)
            .WithEncryption(
                encryptionData.EncryptionInfo.EncryptedSymmetricKey,
                encryptionData.EncryptionInfo.InitializationVector)
            .Build();
    }
    
    /// <summary>
    /// Prepares a KSEF SendInvoiceRequest
    /// </summary>
    /// <param name="invoiceContents">Valid UTF-8 XML invoice</param>
    /// <param name="encryptionData">Symmetric encryption data of the session to encrypt the invoice</param>
    private SendInvoiceRequest PrepareEncryptedInvoiceRequest(byte[] invoiceContents, EncryptionData encryptionData)
    {
        // AES-256 with the session's key and IV, so KSeF can decrypt the invoice with the key
        // given when the session was opened.
        var encryptedInvoice =  _cryptographyService.EncryptBytesWithAES256(invoiceContents, encryptionData.CipherKey, encryptionData.CipherIv);
        // Techically this can be calculated by a library, but we're doing it inhouse
        var invoiceFileMetaData =  _cryptographyService.GetMetaData(invoiceContents);
        // The request carries the hash and size of both the plain XML and the encrypted bytes,
        // hence two metadata calls.
        var encryptedInvoiceFileMetaData = _cryptographyService.GetMetaData(encryptedInvoice);
        
        return  SendInvoiceOnlineSessionRequestBuilder
            .Create()
            .WithInvoiceHash(invoiceFileMetaData.HashSHA, invoiceFileMetaData.FileSize)
            .WithEncryptedDocumentHash(encryptedInvoiceFileMetaData.HashSHA, encryptedInvoiceFileMetaData.FileSize)
            .WithEncryptedDocumentContent(Convert.ToBase64String(encryptedInvoice))
            .Build();
    }

    public async Task<InvoiceData?> ResolveInvoiceFromInvoiceNo(string invoiceNo, DateTimeOffset date, CredentialsData credentials)
    {
        // Example: for a date on the 10th, sessions created from the 9th to the 12th are searched,
        // one day before and two after. Sessions in other statuses are excluded.
        var filter = new SessionsFilter
        {
            // The session open date can differ from the given date, so the range is widened around it
            DateCreatedFrom = date.AddDays(-1),
            DateCreatedTo = date.AddDays(2),
            Statuses = [SessionStatus.Processing, SessionStatus.Succeeded]
        };

        _logger.LogDebug("Searching invoice session for {invoiceNo}. DateCreatedFrom={from}, DateCreatedTo={to}",
            invoiceNo, filter.DateCreatedFrom, filter.DateCreatedTo);

        // One token serves every page request of the whole search.
        var data = await WithAccessToken(credentials,
            accessToken => FindInvoiceInSessions(invoiceNo, filter, accessToken)).ConfigureAwait(false);

        if (data is null)
        {
            // Not finding the invoice is logged and returns null; no exception is thrown.
            _logger.LogWarning("Nie znaleziono sesji wysyłki KSeF z dla faktury {@invoiceNo}.", invoiceNo);
        }

        return data;
    }

    private async Task<InvoiceData?> FindInvoiceInSessions(string invoiceNo, SessionsFilter filter, string accessToken)
    {
        // All online sessions are searched before any batch session, and the first match ends the
        // search.
        foreach (var sessionType in new[] { SessionType.Online, SessionType.Batch })
        {
            string? continuationToken = null;
            do
            {
                // Pages of 100 sessions. The loop continues while KSeF returns a non-blank
                // continuation token, and no cancellation token is passed.
                var sessions = await _kSeFClient.GetSessionsAsync(
                    type: sessionType,
                    accessToken: accessToken,
                    pageSize: 100,
                    continuationToken: continuationToken,
                   filter: filter);

                foreach (var session in sessions.Sessions ?? [])
                {
                    // A session without a reference number cannot be queried for invoices, so it
                    // is skipped.
                    if (string.IsNullOrWhiteSpace(session.ReferenceNumber))
                    {
                        continue;
                    }

                    // Sessions are crawled one at a time, so the number of requests grows with the
                    // number of sessions and invoice pages in the window.
                    var invoice = await FindInvoiceInSession(session.ReferenceNumber, invoiceNo, accessToken);
                    if (invoice is not null)
                    {
                        return new InvoiceData(invoice, session.ReferenceNumber!);
                    }                    
                }
                continuationToken = sessions.ContinuationToken;
            }while(!string.IsNullOrWhiteSpace(continuationToken));
            continuationToken = null;
        }

        return null;
    }

    private async Task<SessionInvoice?> FindInvoiceInSession(string sessionReferenceNumber, string invoiceNo, string accessToken)
    {
        string? continuationToken = null;
        
        _logger.LogDebug("Crawling session: {session}", sessionReferenceNumber);
        do
        {

            // Pages of up to 1000 invoices, following continuation tokens like the session paging.
            var sessionInvoices = await _kSeFClient.GetSessionInvoicesAsync(
        sessionReferenceNumber,
        accessToken,
        pageSize: 1000,
        continuationToken: continuationToken);

            foreach (var invoice in sessionInvoices.Invoices ?? [])
            {
                // Invoices without a KSeF number are skipped, so only numbered invoices can match.
                if (string.IsNullOrWhiteSpace(invoice.KsefNumber))
                {
                    continue;
                }

                // Exact string equality: case and whitespace must match. If several invoices share
                // the number, the first one on the first page found wins.
                if (invoice.InvoiceNumber == invoiceNo)
                {
                    return invoice;
                }
            }
            continuationToken = sessionInvoices.ContinuationToken;
        }while(!string.IsNullOrWhiteSpace(continuationToken));
        // Null after every page of the session is exhausted, which sends the caller on to the next
        // session.
        return null;

    }
}
