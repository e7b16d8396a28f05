/*
 * Drives the screen that sends one invoice, either built in the app or uploaded, to KSeF and shows
 * its progress. SendAsync resolves credentials and calls the library with a progress callback. The
 * callback saves each report to the sent-invoice store and posts it to the UI thread, where
 * OnProgress maps it to Status, from which every display flag is derived. Two five-second timers
 * mark a send or a status wait as taking too long. In a queue, an accepted invoice advances to the
 * next after a short delay. Every exit goes through RequestClose, which raises at most one of the
 * Back, Finished or Next events.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using InvoiceRenderer.Models;
using KSeFLibrary;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Invoices.Models;
using Pridedor.Models;
using Pridedor.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pridedor.ViewModels.InvoiceCreation;

public partial class SendInvoiceViewModel : ObservableObject
{
    /// <summary>
    /// Pause between acceptance and the automatic move to the next queued invoice.
    /// </summary>
    private static readonly TimeSpan NextInvoiceDelay = TimeSpan.FromSeconds(1.5);

    private readonly KSeFLibrary.KSeFLibrary _ksefLibrary;
    private readonly DialogService _dialogService;
    private readonly CredentialService _credentialService;
    private readonly SentInvoiceStore _sentInvoiceStore;
    private readonly InvoiceInfoService _invoiceInfoService;
    /// <summary>
    /// Exactly one of _invoice and _uploadedInvoice is set, depending on the constructor used.
    /// _draft is set only together with _invoice.
    /// </summary>
    private readonly Invoice? _invoice;
    private readonly SentInvoiceDraft? _draft;
    private readonly UploadedInvoice? _uploadedInvoice;
    private readonly string _invoiceNumber;
    private readonly bool _canGoBackToEdit;
    /// <summary>
    /// Replaced on each SendAsync call; Close cancels it to abort a send.
    /// </summary>
    private CancellationTokenSource? _sendCts;
    /// <summary>
    /// Set by the first RequestClose so that later close or next requests do nothing.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// True while the abort dialog is open, so the delayed auto-advance does not switch invoices
    /// underneath it.
    /// </summary>
    private bool _isConfirmingClose;

    public event EventHandler? BackRequested;
    public event EventHandler? Finished;
    public event EventHandler? NextRequested;

    /// <summary>
    /// Null until the first progress report or failure.
    /// </summary>
    [ObservableProperty] private SendStepState? _status;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public int QueuePosition { get; init; } = 1;
    public int QueueCount { get; init; } = 1;

    public string InvoiceNumber => _invoiceNumber;
    public bool CanGoBackToEdit => _canGoBackToEdit;
    public bool IsQueued => QueueCount > 1;
    public bool HasNextInvoice => QueuePosition < QueueCount;
    public bool MovedToNext { get; private set; }
    /// <summary>
    /// Sent and PendingTimeExceeded also count as in progress, so sending stays disabled after a
    /// status timeout.
    /// </summary>
    public bool IsInProgress => Status is SendStepState.Sending or SendStepState.Sent
        or SendStepState.PendingStatus or SendStepState.PendingTimeExceeded
        or SendStepState.SendingTakingTooLong;
    public bool IsAccepted => Status is SendStepState.Accepted;
    public bool IsFailed => Status is SendStepState.Rejected or SendStepState.SendingFailed or SendStepState.PendingStatusFailed;
    public bool IsTimeExceeded => Status is SendStepState.PendingTimeExceeded;

    public bool ShowCloseButton => IsAccepted || IsFailed || IsTimeExceeded;
    public bool ShowErrorField => IsFailed || IsTimeExceeded;
    public bool ShowSkipToNextButton => HasNextInvoice && IsFailed;
    public bool ShowNextButton => HasNextInvoice && (IsAccepted || IsTimeExceeded);
    /// <summary>
    /// Closing asks for confirmation only before the invoice is handed over. Once the status is
    /// pending, closing simply finishes.
    /// </summary>
    public bool RequiresAbortConfirmation => Status is SendStepState.Sending or SendStepState.SendingTakingTooLong;
    public string StatusDescription =>
        Status switch
        {
            SendStepState.Sending => "Wysyłanie faktury",
            SendStepState.PendingStatus => "KSeF przetwarza fakturę",
            SendStepState.SendingTakingTooLong =>
                "Wysyłanie faktury trwa dłużej niż zazwyczaj",
            SendStepState.PendingTimeExceeded =>
                "Przetwarzanie faktury trwa dłużej niż zazwyczaj",
            SendStepState.Accepted => "Faktura została przyjęta",
            SendStepState.Rejected => "Faktura została odrzucona",
            SendStepState.PendingStatusFailed =>
                "Faktura została wysłana do KSeF jednak pobranie jej statusu zwróciło błąd.",
            SendStepState.SendingFailed => "Nie udało się wysłać faktury",
            _ => string.Empty
        };

    /// <summary>
    /// Used for an invoice built from a draft. Going back to editing is always allowed.
    /// </summary>
    public SendInvoiceViewModel(
        KSeFLibrary.KSeFLibrary ksefLibrary,
        DialogService dialogService,
        CredentialService credentialService,
        SentInvoiceStore sentInvoiceStore,
        InvoiceInfoService invoiceInfoService,
        Invoice invoice,
        SentInvoiceDraft draft)
    {
        _ksefLibrary = ksefLibrary ?? throw new ArgumentNullException(nameof(ksefLibrary));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _credentialService = credentialService ?? throw new ArgumentNullException(nameof(credentialService));
        _sentInvoiceStore = sentInvoiceStore ?? throw new ArgumentNullException(nameof(sentInvoiceStore));
        _invoiceInfoService = invoiceInfoService ?? throw new ArgumentNullException(nameof(invoiceInfoService));
        _invoice = invoice ?? throw new ArgumentNullException(nameof(invoice));
        _draft = draft ?? throw new ArgumentNullException(nameof(draft));
        _invoiceNumber = invoice.Body.Number;
        _canGoBackToEdit = true;
    }

    /// <summary>
    /// Used for an uploaded file. With no draft, the paid flag is never recorded.
    /// </summary>
    public SendInvoiceViewModel(
        KSeFLibrary.KSeFLibrary ksefLibrary,
        DialogService dialogService,
        CredentialService credentialService,
        SentInvoiceStore sentInvoiceStore,
        InvoiceInfoService invoiceInfoService,
        UploadedInvoice uploadedInvoice,
        bool canGoBackToEdit = false)
    {
        _ksefLibrary = ksefLibrary ?? throw new ArgumentNullException(nameof(ksefLibrary));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _credentialService = credentialService ?? throw new ArgumentNullException(nameof(credentialService));
        _sentInvoiceStore = sentInvoiceStore ?? throw new ArgumentNullException(nameof(sentInvoiceStore));
        _invoiceInfoService = invoiceInfoService ?? throw new ArgumentNullException(nameof(invoiceInfoService));
        _uploadedInvoice = uploadedInvoice ?? throw new ArgumentNullException(nameof(uploadedInvoice));
        _invoiceNumber = uploadedInvoice.InvoiceNumber;
        _canGoBackToEdit = canGoBackToEdit;
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    public async Task SendAsync()
    {
        ErrorMessage = string.Empty;
        // Refreshes the command's enabled state. The finally block refreshes it again when the
        // send ends.
        SendCommand.NotifyCanExecuteChanged();
        _sendCts?.Dispose();
        _sendCts = new CancellationTokenSource();

        try
        {
            // Saving happens directly in the callback. The Status update is posted to the UI
            // thread because Status drives bound properties.
            var progress = new SyncProgress<InvoiceSendProgress>(p =>
            {
                SaveProgress(p);
                Dispatcher.UIThread.Post(() => OnProgress(p));
            });
            // Throws here are caught below, and with Status still null they end as SendingFailed.
            var (nip, auth) = ResolveCredentials();

            // Picks the library overload by which constructor was used: the invoice model or the
            // uploaded content.
            var sendResult = _invoice is not null
                ? await _ksefLibrary.SendInvoice(
                    nip,
                    auth,
                    _invoice,
                    progress,
                    _sendCts.Token)
                : await _ksefLibrary.SendInvoice(
                    nip,
                    auth,
                    _uploadedInvoice!.Content,
                    progress,
                    _sendCts.Token);

            if (sendResult.IsSuccess)
            {
                Console.WriteLine(
                    $"Faktura została przyjęta. Numer KSeF: {sendResult.KsefInvoiceNumber}, {_draft?.Payment.Paid}");
                // The paid flag is stored under the KSeF number only for invoices created from a
                // draft.
                if (_draft is not null)
                    _invoiceInfoService.SetPaid(sendResult.KsefInvoiceNumber, _draft?.Payment.Paid == true);
                // Broadcast so other views can reload their data.
                WeakReferenceMessenger.Default.Send(new RefreshDataMessage());
                ErrorMessage = string.Empty;
                if (HasNextInvoice)
                {
                    // Not awaited, so SendAsync returns while the delay runs.
                    MoveToNextAfterDelay();
                }
            }
            else
            {
                ErrorMessage = sendResult.message ?? "Nieznany błąd.";
                // A failure status already set by a progress report, such as Rejected, is kept;
                // any other status becomes SendingFailed.
                if (!IsFailed)
                {
                    Status = SendStepState.SendingFailed;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Okno zamkniete - nie trzeba nic robic
        }
        catch (Exception ex)
        {
            // Other errors set the message and end a step still in progress: before the invoice was
            // handed over (or before any step, e.g. missing credentials) the send failed, after it
            // the status could not be fetched. A step that already ended keeps its status.
            ErrorMessage = ex.Message;
            // Examples: an exception during Sent or PendingTimeExceeded gives PendingStatusFailed,
            // and one after Rejected or Accepted leaves that status unchanged.
            Status = Status is null or SendStepState.Sending or SendStepState.SendingTakingTooLong ? SendStepState.SendingFailed
                : IsInProgress ? SendStepState.PendingStatusFailed : Status;
        }
        finally
        {
            SendCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Uploaded invoices go to AddAccepted on every report, and built invoices go to Apply with
    /// their draft. Store errors are only logged, so they never interrupt the send.
    /// </summary>
    private void SaveProgress(InvoiceSendProgress progress)
    {
        try
        {
            if (_uploadedInvoice is not null)
            {
                _sentInvoiceStore.AddAccepted(progress, _uploadedInvoice);
            }
            else
            {
                _sentInvoiceStore.Apply(progress, _invoice!, _draft!);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"Nie udało się zapisać stanu wysłanej faktury {InvoiceNumber}: {ex.Message}");
        }
    }

    private (string Nip, AuthRequest Auth) ResolveCredentials()
    {
        // Any exception here surfaces in SendAsync's general catch.
        _credentialService.ThrowLoadDataConditions();
        var nip = _credentialService.Nip;
        // Certificate authentication is used only with a usable certificate and a non-blank key
        // password. Otherwise the stored token is used.
        if (_credentialService.HasUsableCertificate && !string.IsNullOrWhiteSpace(_credentialService.KeyPassword))
        {
            return (nip, AuthRequest.FromCertificate(
                FileService.GetCertPath(),
                FileService.GetCertKeyPath(),
                _credentialService.KeyPassword));
        }
        else
        {
            return (nip, AuthRequest.FromToken(_credentialService.Token));
        }
    }

    [RelayCommand]
    private async Task Close()
    {
        if (RequiresAbortConfirmation)
        {
            // Blocks the delayed auto-advance while the user decides.
            _isConfirmingClose = true;
            bool abort;
            try
            {
                abort = await _dialogService.ShowConfirmationAsync(
                    "Przerwać wysyłanie?",
                    "Jeżeli faktura została dostarczona do KSeF, w przypadku jej odrzucenia nie będzie możliwośći pobrania powodu.",
                    confirmText: "Przerwij");
            }
            finally
            {
                _isConfirmingClose = false;
            }

            if (!abort)
            {
                return;
            }

            // Checked again because the send may have moved past sending while the dialog was
            // open. In that case nothing is cancelled and the final branch decides. After a
            // cancel, Status stays Sending, so the final call to Finish is a no-op because of
            // _isClosing.
            if (RequiresAbortConfirmation)
            {
                _sendCts?.Cancel();
                Finish();
            }
        }

        // A failed send returns to the previous step. Every other outcome finishes.
        if (Status is SendStepState.SendingFailed) Back();
        else Finish();
    }

    /// <summary>
    /// Started without await by OnProgress on each Sending report. It changes Status only if the
    /// send is still at that step after five seconds.
    /// </summary>
    private async Task sendStatusExceeded()
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (Status == SendStepState.Sending)
        {
            Status = SendStepState.SendingTakingTooLong;
        }
    }

    /// <summary>
    /// Same timer for the status wait. The message tells the user that the window can be closed and
    /// the status will be fetched in the background.
    /// </summary>
    private async Task pendingStatusExceeded()
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (Status == SendStepState.PendingStatus)
        {
            Status = SendStepState.PendingTimeExceeded;
            Console.WriteLine($"Przekroczono czas oczekiwania na status faktury. Status zostanie pobrany w tle.");
            ErrorMessage = "Możesz zamknąć to okno a status zostanie automatycznie pobrany w tle.";
        }
    }

    /// <summary>
    /// Skips advancing if the abort dialog is open. Next also does nothing if the screen is already
    /// closing.
    /// </summary>
    private async Task MoveToNextAfterDelay()
    {
        await Task.Delay(NextInvoiceDelay);
        if (!_isConfirmingClose)
        {
            Next();
        }
    }

    /// <summary>
    /// Sending is possible before the first attempt and again once a send has ended.
    /// </summary>
    private bool CanSend() => !IsInProgress;
    [RelayCommand]
    private void Back() => RequestClose(BackRequested);
    [RelayCommand]
    private void Finish() => RequestClose(Finished);
    [RelayCommand]
    private void Next()
    {
        if (_isClosing)
        {
            return;
        }

        // Lets the owner tell a move to the next invoice apart from other closes.
        MovedToNext = true;
        RequestClose(NextRequested);
    }

    private void RequestClose(EventHandler? handler)
    {
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        handler?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps the library status one to one. An unknown value throws on the UI thread.
    /// </summary>
    private void OnProgress(InvoiceSendProgress status)
    {
        Status = status.Status switch
        {
            InvoiceSendStatus.Sending => SendStepState.Sending,
            InvoiceSendStatus.Sent => SendStepState.Sent,
            InvoiceSendStatus.PendingStatus => SendStepState.PendingStatus,
            InvoiceSendStatus.Accepted => SendStepState.Accepted,
            InvoiceSendStatus.Rejected => SendStepState.Rejected,
            InvoiceSendStatus.SendingFailed => SendStepState.SendingFailed,
            InvoiceSendStatus.PendingStatusFailed => SendStepState.PendingStatusFailed,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
        };
        // The timers are not awaited, and a later report that changes Status makes them do
        // nothing.
        if (status.Status is InvoiceSendStatus.Sending) sendStatusExceeded();
        else if (status.Status is InvoiceSendStatus.PendingStatus) pendingStatusExceeded();
    }

    /// <summary>
    /// An empty property name signals that all properties changed, so every flag computed from
    /// Status refreshes together.
    /// </summary>
    partial void OnStatusChanged(SendStepState? value) => OnPropertyChanged(string.Empty);
}
