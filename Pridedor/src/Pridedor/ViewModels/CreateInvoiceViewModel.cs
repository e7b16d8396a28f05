/*
 * Backs an invoice-entry form. It holds buyer, receiver, date, payment, currency and line-item
 * state as observable, validatable properties and keeps running totals and per-rate VAT summaries
 * in step with the line editors. On the create command it turns that state into both an Invoice
 * and a SentInvoiceDraft. Party data comes from GusPartyService lookups by NIP, seller data from
 * the ConfigService config with the CredentialService NIP as fallback, and exchange rates from
 * NbpExchangeRateService whenever the currency or rate date changes. The generated On...Changed
 * hooks chain these together: NIP edits clear the other party fields, payment-term and issue-date
 * changes recompute the due date, and every line edit recalculates the summary. A saved record is
 * reloaded through loadInvoice, which replays its draft through the same setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InvoiceRenderer.Models;
using Pridedor.Invoices;
using Pridedor.Models;
using Pridedor.Rendering.Models.InvoiceModel;
using Pridedor.Services;
using Pridedor.ViewModels.InvoiceCreation;
using KSeFLibrary.Core.Invoices.Models;
using InvoiceModel = KSeFLibrary.Core.Invoices.Models.InvoiceModel;

namespace Pridedor.ViewModels;

public partial class CreateInvoiceViewModel : ObservableValidator
{
    private readonly GusPartyService _gusPartyService;
    private readonly ConfigService _configService;
    private readonly NbpExchangeRateService _exchangeRateService;
    private readonly DialogService _dialogService;
    private readonly CredentialService _credentialService;
    /// <summary>
    /// Turns each InvoiceLine into its net, VAT and gross amounts; CalculateLines uses it for both
    /// the live summary and the final invoice.
    /// </summary>
    private readonly InvoiceCalculator _invoiceCalculator = new();
    /// <summary>
    /// Token source of the newest exchange-rate request only; each new LoadExchangeRateAsync call
    /// cancels and disposes the previous one before storing its own.
    /// </summary>
    private CancellationTokenSource? _exchangeRateCts;
    /// <summary>
    /// Set while code, not the user, writes buyer fields, so OnBuyerNipChanged skips clearing them;
    /// the receiver flag below does the same for OnReceiverNipChanged.
    /// </summary>
    private bool _isApplyingGusParty;
    private bool _isApplyingGusReceiver;

    /// <summary>
    /// Totals are written only by RecalculateSummary; TotalGross also drives RemainingAmount
    /// through OnTotalGrossChanged.
    /// </summary>
    [ObservableProperty]
    private decimal _totalNet;

    [ObservableProperty]
    private decimal _totalVat;

    [ObservableProperty]
    private decimal _totalGross;

    /// <summary>
    /// The Required checks on these generated properties run when CreateInvoice calls
    /// ValidateAllProperties; an empty string fails them just as null does.
    /// </summary>
    [ObservableProperty]
    [Required(ErrorMessage = "Pole jest wymagane")]
    private string _buyerNip;

    [ObservableProperty]
    [Required(ErrorMessage = "Pole jest wymagane")]
    private string _buyerName;

    [ObservableProperty]
    [Required(ErrorMessage = "Pole jest wymagane")]
    private string _buyerCountryCode;

    [ObservableProperty]
    [Required(ErrorMessage = "Pole jest wymagane")]
    private string _buyerAddressLine;

    [ObservableProperty]
    private string _buyerEmail;

    [ObservableProperty]
    private string _buyerPhone;

    [ObservableProperty]
    private DateTimeOffset _issueDate;

    [ObservableProperty]
    private DateTimeOffset _saleDate;

    [ObservableProperty]
    private string _paymentMethod;

    [ObservableProperty]
    private DateTimeOffset? _dueDate;

    /// <summary>
    /// Setting this runs OnSelectedPaymentTermChanged, which refreshes IsCustomDueDate and may
    /// overwrite DueDate.
    /// </summary>
    [ObservableProperty]
    private InvoiceModel.PaymentTermOption _selectedPaymentTerm;

    [ObservableProperty]
    [Required(ErrorMessage = "Pole jest wymagane")]
    private string _invoiceNumber;

    /// <summary>
    /// Set once a stored record is loaded, so the number shown belongs to that record.
    /// </summary>
    [ObservableProperty]
    private bool _isInvoiceNumberLocked;

    [ObservableProperty]
    private string _orderNumber;

    [ObservableProperty]
    private DateTimeOffset? _orderDate;

    [ObservableProperty]
    private bool _isPaid;

    [ObservableProperty]
    private decimal? _paidAmount;

    /// <summary>
    /// Only PaymentDate carries the partial-payment rule; see ValidatePartialPaymentField for when
    /// it is required.
    /// </summary>
    [ObservableProperty]
    [CustomValidation(typeof(CreateInvoiceViewModel), nameof(ValidatePartialPaymentField))]
    private DateTimeOffset? _paymentDate;

    [ObservableProperty]
    private bool _isCashMethod;

    [ObservableProperty]
    private bool _useGrossPrices;

    [ObservableProperty]
    private string _currency;

    [ObservableProperty]
    private DateTimeOffset? _exchangeRateDate;

    [ObservableProperty]
    private NbpExchangeRate? _exchangeRate;

    [ObservableProperty]
    private bool _isLoadingExchangeRate;

    [ObservableProperty]
    private string _exchangeRateStatusMessage;

    [ObservableProperty]
    private bool _isSplitPayment;

    /// <summary>
    /// Backing name used throughout the class; IsReceiverPresent is a second name for the same
    /// value.
    /// </summary>
    [ObservableProperty]
    private bool _isReciverPresent;

    [ObservableProperty]
    private string _receiverRole;

    /// <summary>
    /// These three receiver fields are required only while a receiver is present, per
    /// ValidateReceiverField; country, email and phone are never checked.
    /// </summary>
    [ObservableProperty]
    [CustomValidation(typeof(CreateInvoiceViewModel), nameof(ValidateReceiverField))]
    private string _receiverNip;

    [ObservableProperty]
    [CustomValidation(typeof(CreateInvoiceViewModel), nameof(ValidateReceiverField))]
    private string _receiverName;

    [ObservableProperty]
    private string _receiverCountryCode;

    [ObservableProperty]
    [CustomValidation(typeof(CreateInvoiceViewModel), nameof(ValidateReceiverField))]
    private string _receiverAddressLine;

    [ObservableProperty]
    private string _receiverEmail;

    [ObservableProperty]
    private string _receiverPhone;

    [ObservableProperty]
    private bool _isLoadingReceiver;

    [ObservableProperty]
    private string _receiverStatusMessage;

    [ObservableProperty]
    private bool _isLoadingBuyer;

    [ObservableProperty]
    private string _buyerStatusMessage;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private string _sellerErrorMessage;

    public IReadOnlyList<string> ReceiverRoles { get; }

    public IReadOnlyList<string> PaymentMethods { get; }

    public IReadOnlyList<string> Currencies { get; }

    public IReadOnlyList<InvoiceModel.PaymentTermOption> PaymentTerms { get; }

    public ObservableCollection<InvoiceLineEditorViewModel> Lines { get; }

    /// <summary>
    /// Yields the first line with a non-blank name, or null when every line is unnamed, so the
    /// Required check fails exactly when no named line exists.
    /// </summary>
    [Required(ErrorMessage = "Brak pozycji na fakturze.")]
    public InvoiceLineEditorViewModel? RequiredInvoiceItem =>
        Lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line.Name));

    /// <summary>
    /// Holds the text listing missing seller fields; an empty string means complete, which
    /// ValidateSellerData turns into success.
    /// </summary>
    [CustomValidation(typeof(CreateInvoiceViewModel), nameof(ValidateSellerData))]
    public string MissingSellerFields => GetMissingSellerFields();

    /// <summary>
    /// Fails on any non-empty list of missing fields, e.g. "NIP i adres"; an empty string passes.
    /// </summary>
    public static ValidationResult? ValidateSellerData(string missingFields, ValidationContext context) =>
        missingFields.Length > 0 ? new ValidationResult("Brak wymaganych danych sprzedawcy") : ValidationResult.Success;

    /// <summary>
    /// First validation message currently recorded for MissingSellerFields, or empty;
    /// OnErrorsChanged raises the notification that refreshes it.
    /// </summary>
    public string SellerValidationMessage =>
        GetErrors(nameof(MissingSellerFields)).OfType<ValidationResult>().Select(error => error.ErrorMessage).FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// Same pattern as SellerValidationMessage, for the missing-line-item error.
    /// </summary>
    public string InvoiceItemErrorMessage =>
        GetErrors(nameof(RequiredInvoiceItem))
            .OfType<ValidationResult>()
            .Select(error => error.ErrorMessage)
            .FirstOrDefault() ?? string.Empty;
    public ObservableCollection<InvoiceVatSummaryViewModel> VatSummaries { get; }

    /// <summary>
    /// Alias over IsReciverPresent; its change notification is raised from
    /// OnIsReciverPresentChanged.
    /// </summary>
    public bool IsReceiverPresent
    {
        get => IsReciverPresent;
        set => IsReciverPresent = value;
    }

    public bool UseNetPrices
    {
        get => !UseGrossPrices;
        // Only a true value acts, by clearing UseGrossPrices; assigning false leaves the mode
        // unchanged, so gross pricing can be turned on only through UseGrossPrices.
        set
        {
            if (value)
            {
                UseGrossPrices = false;
            }
        }
    }

    public bool IsCustomDueDate => SelectedPaymentTerm.Kind == InvoiceModel.PaymentTermKind.CustomDate;

    /// <summary>
    /// Any code other than exactly "PLN" counts as foreign, so every entry in Currencies but the
    /// first needs an NBP rate before creation.
    /// </summary>
    public bool IsForeignCurrency => Currency != "PLN";

    /// <summary>
    /// Formats the rate with four decimals using the current culture, e.g. a rate of 4.3215 shows
    /// as "4.3215 PLN" in an invariant-style culture.
    /// </summary>
    public string ExchangeRateText => ExchangeRate is null ? "—" : $"{ExchangeRate.Rate:N4} PLN";

    public string ExchangeRateTableInfo => ExchangeRate is null ? string.Empty : $"Tabela {ExchangeRate.TableNumber}";

    public bool ShowPartialPaymentDetails => !IsPaid;

    /// <summary>
    /// Clamped at zero and with a null paid amount treated as 0: gross 123 and paid 23 give 100;
    /// paid 200 gives 0.
    /// </summary>
    public decimal RemainingAmount => Math.Max(0, TotalGross - PaidAmount.GetValueOrDefault());

    public bool IsSellerDataComplete { get; private set; }

    /// <summary>
    /// CreatedInvoice and CreatedDraft are assigned together just before InvoiceCreated is raised,
    /// so handlers can read both.
    /// </summary>
    public Invoice? CreatedInvoice { get; private set; }

    public SentInvoiceDraft? CreatedDraft { get; private set; }

    public event EventHandler? InvoiceCreated;

    public CreateInvoiceViewModel(GusPartyService gusPartyService, ConfigService configService, NbpExchangeRateService exchangeRateService, DialogService dialogService, CredentialService credentialService)
    {
        // Backing fields are assigned directly below, so no generated On...Changed hook runs
        // during construction: no rate load, no due-date recompute, no NIP clearing.
        ReceiverRoles = new[] { "Brak", "JST", "GV" };
        PaymentMethods = new[] { "Gotówka", "Przelew", "Karta płatnicza" };
        Currencies = new[] { "PLN", "EUR", "USD", "GBP" };
        PaymentTerms = InvoiceModel.PaymentTermOption.All;
        Lines = [];
        VatSummaries = [];
        _buyerNip = string.Empty;
        _buyerName = string.Empty;
        _buyerCountryCode = "PL";
        _buyerAddressLine = string.Empty;
        _buyerEmail = string.Empty;
        _buyerPhone = string.Empty;
        _issueDate = new(DateTime.Today);
        _saleDate = new(DateTime.Today);
        _paymentMethod = PaymentMethods[1];
        // The initial due date is fixed at today plus 14 days here, independent of the default
        // payment term until the term or issue date changes.
        _dueDate = new(DateTime.Today.AddDays(14));
        _selectedPaymentTerm = InvoiceModel.PaymentTermOption.Default;
        _invoiceNumber = string.Empty;
        _orderNumber = string.Empty;
        _orderDate = new(DateTime.Today);
        _isPaid = false;
        _paidAmount = 0m;
        _currency = "PLN";
        // Defaults to the last weekday before today, e.g. Friday when today is Monday.
        _exchangeRateDate = new(GetPreviousWorkingDay(DateTime.Today));
        _exchangeRateStatusMessage = string.Empty;
        _isSplitPayment = false;
        _isReciverPresent = false;
        _receiverRole = "Brak";
        _receiverNip = string.Empty;
        _receiverName = string.Empty;
        _receiverCountryCode = "PL";
        _receiverAddressLine = string.Empty;
        _receiverEmail = string.Empty;
        _receiverPhone = string.Empty;
        _receiverStatusMessage = string.Empty;
        _buyerStatusMessage = string.Empty;
        _statusMessage = string.Empty;
        _sellerErrorMessage = string.Empty;

        // Services must be assigned before the seller checks below, because GetMissingSellerFields
        // and SellerNip read the config and credential services.
        _gusPartyService = gusPartyService ?? throw new ArgumentNullException(nameof(gusPartyService));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _exchangeRateService = exchangeRateService ?? throw new ArgumentNullException(nameof(exchangeRateService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _credentialService = credentialService ?? throw new ArgumentNullException(nameof(credentialService));

        SellerErrorMessage = GetMissingSellerFields();
        IsSellerDataComplete = SellerErrorMessage.Length == 0;
        // Started without being awaited, so a GUS lookup may finish and update the seller state
        // after the constructor has returned.
        LoadSellerIfNull();

        // Relays validation-error changes to the two message properties that bindings read.
        ErrorsChanged += OnErrorsChanged;
        // Starts the form with one blank line editor, which TryAddWarehouseItem may later replace.
        AddLineEditor();
    }

    /// <summary>
    /// A null record leaves the form as is; otherwise the stored number is shown and locked and the
    /// record's draft is replayed into the fields.
    /// </summary>
    public void loadInvoice(SentInvoiceRecord? invoice)
    {
        if (invoice is null)
        {
            return;
        }

        InvoiceNumber = invoice.InvoiceNumber;
        IsInvoiceNumberLocked = true;
        ApplyDraft(invoice.Draft);
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Runs only when the config has no seller yet; in that case SellerNip falls back to the
    /// credential NIP for the GUS lookup.
    /// </summary>
    public async Task LoadSellerIfNull()
    {
        if (_configService.Config.Seller is not null) return; // seller jest już załadowany

        try
        {
            var party = await _gusPartyService.GetByNipAsync(SellerNip);
            if (party is not null)
            {
                // The config is replaced with a copy whose seller holds only the GUS party data;
                // the seller status is then recomputed from the new config.
                _configService.Config = _configService.Config with
                {
                    Seller = new SellerProfile
                    {
                        primaryInfo = party,
                    }
                };
                SellerErrorMessage = GetMissingSellerFields();
                IsSellerDataComplete = SellerErrorMessage.Length == 0;
                await _dialogService.ShowInfoAsync("Dane sprzedawcy zostały automatycznie pobrane z GUS. W celu ich zmiany lub uzupełnienia dodatkowych informacji przejdź do ustawień.");
            }
        }catch
        {
            // Any failure of the lookup, config update or info dialog ends here with a prompt to
            // enter seller data by hand; a lookup that finds nothing shows no dialog.
            await _dialogService.ShowErrorAsync("Wystąpił błąd podczas pobierania danych sprzedawcy z GUS, wprowadź je ręcznie.", "");
            
        }
    }

    /// <summary>
    /// Replays a stored draft through the public setters, so their change hooks run; the order of
    /// assignments below matters for the due date and the exchange rate.
    /// </summary>
    private void ApplyDraft(SentInvoiceDraft draft)
    {
        UseGrossPrices = draft.UseGrossPrices;

        // Without this flag, setting BuyerNip would trigger OnBuyerNipChanged and reset the other
        // buyer fields and the status message.
        _isApplyingGusParty = true;
        try
        {
            BuyerNip = draft.Buyer.NIP;
            BuyerName = draft.Buyer.Name;
            BuyerCountryCode = draft.Buyer.CountryCode;
            BuyerAddressLine = draft.Buyer.AddressLine;
            BuyerEmail = draft.Buyer.Email ?? string.Empty;
            BuyerPhone = draft.Buyer.Phone ?? string.Empty;
        }
        finally
        {
            _isApplyingGusParty = false;
        }

        IsReciverPresent = draft.Receiver is not null;
        ReceiverRole = draft.ReceiverRole;
        if (draft.Receiver is Party receiver)
        {
            _isApplyingGusReceiver = true;
            try
            {
                ReceiverNip = receiver.NIP;
                ReceiverName = receiver.Name;
                ReceiverCountryCode = receiver.CountryCode;
                ReceiverAddressLine = receiver.AddressLine;
                ReceiverEmail = receiver.Email ?? string.Empty;
                ReceiverPhone = receiver.Phone ?? string.Empty;
            }
            finally
            {
                _isApplyingGusReceiver = false;
            }
        }

        OrderNumber = draft.OrderNumber;
        OrderDate = draft.OrderDate.HasValue ? ToLocalDate(draft.OrderDate.Value) : null;
        // Picks the term matching both kind and day count; a combination no longer offered falls
        // back to the custom-date option, which keeps the stored due date.
        SelectedPaymentTerm = PaymentTerms.FirstOrDefault(term => term.Kind == draft.PaymentTermKind && term.Days == draft.PaymentTermDays)
                              ?? PaymentTerms.First(term => term.Kind == InvoiceModel.PaymentTermKind.CustomDate);
        // Setting IssueDate after the term lets OnIssueDateChanged recompute a days-after-issue
        // due date from the draft's issue date rather than today's.
        IssueDate = ToLocalDate(draft.IssueDate);
        SaleDate = ToLocalDate(draft.SaleDate);
        if (IsCustomDueDate)
        {
            DueDate = draft.Payment.DueDate.HasValue ? ToLocalDate(draft.Payment.DueDate.Value) : null;
        }
        else
        {
            // For the Today term this sets the due date to the current day, not the date stored in
            // the draft.
            UpdateDueDateFromPaymentTerm();
        }

        PaymentMethod = draft.Payment.Method ?? PaymentMethods[0];
        // A draft with no paid flag is treated as paid.
        IsPaid = draft.Payment.Paid ?? true;
        PaidAmount = draft.Payment.PaidAmount;
        PaymentDate = draft.Payment.PaymentDate.HasValue ? ToLocalDate(draft.Payment.PaymentDate.Value) : null;
        IsSplitPayment = draft.IsSplitPayment;

        // Setting Currency starts a rate load with the old rate date; setting ExchangeRateDate
        // next starts another that cancels the first.
        Currency = string.IsNullOrWhiteSpace(draft.Currency) ? "PLN" : draft.Currency;
        ExchangeRateDate = draft.ExchangeRateDate.HasValue ? ToLocalDate(draft.ExchangeRateDate.Value) : null;

        // Old editors are unsubscribed before clearing so they no longer trigger recalculation;
        // each restored line is resubscribed by AddLineEditor.
        foreach (var line in Lines)
        {
            line.PropertyChanged -= OnLinePropertyChanged;
        }
        Lines.Clear();
        foreach (var line in draft.Lines)
        {
            AddLineEditor(InvoiceLineEditorViewModel.FromInvoiceLine(line));
        }
        // A draft without lines still leaves one blank editor on the form.
        if (Lines.Count == 0)
        {
            AddLineEditor();
        }
    }

    /// <summary>
    /// Captures the form in storable form; only named lines are kept and renumbered from 1, and
    /// ReceiverRole is stored even when no receiver is present.
    /// </summary>
    private SentInvoiceDraft CreateDraft()
    {
        var priceCalculation = UseGrossPrices ? PriceCalculation.Gross : PriceCalculation.Net;
        return new()
        {
            OrderNumber = OrderNumber?.Trim() ?? string.Empty,
            OrderDate = OrderDate?.Date,
            IssueDate = IssueDate.Date,
            SaleDate = SaleDate.Date,
            Buyer = BuildBuyer(),
            Receiver = IsReciverPresent ? BuildReceiver() : null,
            ReceiverRole = ReceiverRole,
            Payment = new()
            {
                Paid = IsPaid,
                PaidAmount = PaidAmount,
                PaymentDate = PaymentDate?.Date,
                DueDate = DueDate?.Date,
                Method = PaymentMethod
            },
            PaymentTermKind = SelectedPaymentTerm.Kind,
            PaymentTermDays = SelectedPaymentTerm.Days,
            IsSplitPayment = IsSplitPayment,
            UseGrossPrices = UseGrossPrices,
            Currency = Currency,
            ExchangeRateDate = ExchangeRateDate?.Date,
            Lines = Lines
                .Where(line => !string.IsNullOrWhiteSpace(line.Name))
                .Select((line, index) => line.ToInvoiceLine(index + 1, priceCalculation))
                .ToList()
        };
    }

    /// <summary>
    /// UTC values are converted to local time before the time part is dropped, so a late-evening
    /// UTC value can land on the next local day; other kinds keep their calendar date.
    /// </summary>
    private static DateTimeOffset ToLocalDate(DateTime date) => new((date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).Date);

    /// <summary>
    /// The computed validation properties have message properties of their own, so their error
    /// changes must be announced under those names.
    /// </summary>
    private void OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RequiredInvoiceItem))
        {
            OnPropertyChanged(nameof(InvoiceItemErrorMessage));
        }
        else if (e.PropertyName == nameof(MissingSellerFields))
        {
            OnPropertyChanged(nameof(SellerValidationMessage));
        }
    }

    /// <summary>
    /// Each call supersedes any earlier one: it cancels the previous request, clears the shown rate
    /// and message, and exits early for PLN or a missing date.
    /// </summary>
    private async Task LoadExchangeRateAsync()
    {
        _exchangeRateCts?.Cancel();
        _exchangeRateCts?.Dispose();
        _exchangeRateCts = null;
        ExchangeRate = null;
        ExchangeRateStatusMessage = string.Empty;

        if (!IsForeignCurrency)
        {
            IsLoadingExchangeRate = false;
            return;
        }

        if (ExchangeRateDate is not { } date)
        {
            IsLoadingExchangeRate = false;
            ExchangeRateStatusMessage = "Wybierz datę kursu.";
            return;
        }

        var cts = new CancellationTokenSource();
        _exchangeRateCts = cts;
        // Currency is captured so the request and its messages use the value current when the
        // request started.
        var currency = Currency;

        try
        {
            IsLoadingExchangeRate = true;

            var rate = await _exchangeRateService.GetRateOnOrBeforeAsync(currency, date.Date, cts.Token);
            // A newer call may have cancelled this one while it waited; its result is then dropped
            // so it cannot overwrite the newer state.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            ExchangeRate = rate;

            if (rate is null)
            {
                ExchangeRateStatusMessage = $"Brak kursu {currency} w NBP dla wybranej daty.";
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch
        {
            if (!cts.IsCancellationRequested)
            {
                ExchangeRateStatusMessage = "Nie udało się pobrać kursu z NBP.";
            }
        }
        finally
        {
            // Only the newest request clears the loading flag; a superseded one leaves it to the
            // request that replaced it.
            if (_exchangeRateCts == cts)
            {
                IsLoadingExchangeRate = false;
            }
        }
    }

    /// <summary>
    /// Starts at the day before the given date and skips back over weekends: Monday gives Friday,
    /// Sunday gives Friday, Tuesday gives Monday.
    /// </summary>
    private static DateTime GetPreviousWorkingDay(DateTime date)
    {
        var result = date.AddDays(-1);
        while (result.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            result = result.AddDays(-1);
        }

        return result;
    }

    /// <summary>
    /// Requires a payment date only for an unpaid invoice with a non-zero paid amount; a null
    /// PaidAmount also counts as non-zero, since a lifted comparison of null with 0 is not equal.
    /// </summary>
    public static ValidationResult? ValidatePartialPaymentField(object? value, ValidationContext context)
    {
        var viewModel = (CreateInvoiceViewModel)context.ObjectInstance;

        if (!viewModel.IsPaid && viewModel.PaidAmount != 0 && viewModel.PaymentDate is null)
        {
            return new ValidationResult("Pole jest wymagane");
        }

        return ValidationResult.Success;
    }

    /// <summary>
    /// The toolkit generates LoadBuyerCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task LoadBuyer()
    {
        // A blank NIP only sets a prompt and skips the lookup.
        if (string.IsNullOrWhiteSpace(BuyerNip))
        {
            BuyerStatusMessage = "Wpisz NIP nabywcy.";
            return;
        }

        try
        {
            IsLoadingBuyer = true;
            BuyerStatusMessage = string.Empty;

            var party = await _gusPartyService.GetByNipAsync(BuyerNip);
            if (party is null)
            {
                BuyerStatusMessage = "Nie znaleziono podmiotu dla podanego NIP-u.";
                return;
            }

            // The NIP returned by GUS is written back, possibly differing from what was typed, so
            // the flag keeps OnBuyerNipChanged from treating it as a user edit.
            _isApplyingGusParty = true;
            try
            {
                BuyerNip = party.NIP;
                BuyerName = party.Name;
                BuyerCountryCode = party.CountryCode;
                BuyerAddressLine = party.AddressLine;
                BuyerEmail = party.Email ?? string.Empty;
                BuyerPhone = party.Phone ?? string.Empty;
            }
            finally
            {
                _isApplyingGusParty = false;
            }

            BuyerStatusMessage = string.Empty;

        }
        catch (ArgumentException)
        {
            // An ArgumentException from the lookup is shown as an invalid NIP; any other failure
            // gets the generic message.
            BuyerStatusMessage = "Podany NIP jest nieprawidłowy.";
        }
        catch
        {
            BuyerStatusMessage = "Nie udało się pobrać danych nabywcy z GUS.";
        }
        finally
        {
            IsLoadingBuyer = false;
        }
    }

    /// <summary>
    /// Shared by ReceiverNip, ReceiverName and ReceiverAddressLine; each fails only while a
    /// receiver is present and its own value is blank.
    /// </summary>
    public static ValidationResult? ValidateReceiverField(string? value, ValidationContext context)
    {
        var viewModel = (CreateInvoiceViewModel)context.ObjectInstance;
        return viewModel.IsReciverPresent && string.IsNullOrWhiteSpace(value)
            ? new ValidationResult("Pole jest wymagane")
            : ValidationResult.Success;
    }

    /// <summary>
    /// Mirrors LoadBuyer for the receiver fields, with its own flag and status message.
    /// </summary>
    [RelayCommand]
    private async Task LoadReceiver()
    {
        if (string.IsNullOrWhiteSpace(ReceiverNip))
        {
            ReceiverStatusMessage = "Wpisz NIP odbiorcy.";
            return;
        }

        try
        {
            IsLoadingReceiver = true;
            ReceiverStatusMessage = string.Empty;

            var party = await _gusPartyService.GetByNipAsync(ReceiverNip);
            if (party is null)
            {
                ReceiverStatusMessage = "Nie znaleziono podmiotu dla podanego NIP-u.";
                return;
            }

            _isApplyingGusReceiver = true;
            try
            {
                ReceiverNip = party.NIP;
                ReceiverName = party.Name;
                ReceiverCountryCode = party.CountryCode;
                ReceiverAddressLine = party.AddressLine;
                ReceiverEmail = party.Email ?? string.Empty;
                ReceiverPhone = party.Phone ?? string.Empty;
            }
            finally
            {
                _isApplyingGusReceiver = false;
            }

            ReceiverStatusMessage = string.Empty;
        }
        catch (ArgumentException)
        {
            ReceiverStatusMessage = "Podany NIP jest nieprawidłowy.";
        }
        catch
        {
            ReceiverStatusMessage = "Nie udało się pobrać danych odbiorcy z GUS.";
        }
        finally
        {
            IsLoadingReceiver = false;
        }
    }

    [RelayCommand]
    private void AddLine() => AddLineEditor();

    /// <summary>
    /// Only a line actually in the collection is unsubscribed and triggers a summary recalculation.
    /// </summary>
    public void RemoveLine(InvoiceLineEditorViewModel line)
    {
        if (Lines.Remove(line))
        {
            line.PropertyChanged -= OnLinePropertyChanged;
            RecalculateSummary();
        }
    }

    /// <summary>
    /// Builds a line in the current net or gross mode; on failure nothing is added and the editor's
    /// error message is passed out.
    /// </summary>
    public bool TryAddWarehouseItem(WarehouseItem item, out string errorMessage)
    {
        var priceCalculation = UseGrossPrices ? PriceCalculation.Gross : PriceCalculation.Net;
        if (!InvoiceLineEditorViewModel.TryFromWarehouseItem(item, priceCalculation, out var line, out errorMessage))
        {
            return false;
        }

        AddLineEditor(line, replaceInitialBlankLine: true);
        return true;
    }

    [RelayCommand]
    private async Task CreateInvoice()
    {
        // Validation runs only here, over every attributed property including the computed seller
        // and line-item checks, before anything is built.
        ValidateAllProperties();
        if (HasErrors)
        {
            return;
        }
        // A foreign currency needs a loaded rate, whether it is still loading, missing for the
        // date or failed.
        if (IsForeignCurrency && ExchangeRate is null)
        {
            ExchangeRateStatusMessage = $"Brak kursu {Currency}.";
            return;
        }

        try
        {
            CreatedInvoice = BuildInvoice();
            CreatedDraft = CreateDraft();
            InvoiceCreated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any exception from building the invoice or the draft is reported in the status line
            // instead of raising InvoiceCreated.
            StatusMessage = "Nie udało się zapisać faktury: " + ex.Message;
        }
    }

    public string SellerNip
    {
        get
        {
            var configNip = _configService.Config.Seller?.primaryInfo?.NIP;
            // The configured seller NIP wins when non-blank; otherwise the credential NIP is used,
            // trimmed, with null giving an empty string.
            return (string.IsNullOrWhiteSpace(configNip) ? _credentialService.Nip : configNip)?.Trim() ?? string.Empty;
        }
    }

    private string GetMissingSellerFields()
    {
        var seller = _configService.Config.Seller?.primaryInfo;
        var missingFields = new List<string>();
        if (string.IsNullOrWhiteSpace(SellerNip))
        {
            missingFields.Add("NIP");
        }
        if (string.IsNullOrWhiteSpace(seller?.Name))
        {
            missingFields.Add("nazwe");
        }
        if (string.IsNullOrWhiteSpace(seller?.CountryCode))
        {
            missingFields.Add("kod kraju");
        }
        if (string.IsNullOrWhiteSpace(seller?.AddressLine))
        {
            missingFields.Add("adres");
        }

        // Joins with commas and puts " i " before the last item: two gaps give "NIP i adres",
        // three give "nazwe, kod kraju i adres"; one gives just that field and none gives an empty
        // string.
        return missingFields.Count > 1
            ? string.Join(", ", missingFields.Take(missingFields.Count - 1)) + " i " + missingFields.Last()
            : string.Join(", ", missingFields);
    }

    /// <summary>
    /// Builds the final invoice from named lines only, numbered 1..n in list order, so numbering
    /// skips unnamed lines.
    /// </summary>
    private Invoice BuildInvoice()
    {
        var priceCalculation = UseGrossPrices ? PriceCalculation.Gross : PriceCalculation.Net;
        var calculatedLines = CalculateLines(Lines.Where(line => !string.IsNullOrWhiteSpace(line.Name)), priceCalculation);
        var seller = _configService.Config.Seller;
        var body = new InvoiceBody
        {
            Currency = Currency,
            Type = InvoiceType.Standard,
            IssueDate = IssueDate.Date,
            Number = InvoiceNumber.Trim(),
            SaleDate = SaleDate.Date,
            TotalNet = calculatedLines.Sum(item => item.Amounts.NetValue),
            TotalVat = calculatedLines.Sum(item => item.Amounts.VatValue),
            TotalGross = calculatedLines.Sum(item => item.Amounts.GrossValue),
            ExchangeRate = IsForeignCurrency ? ExchangeRate?.Rate : null,
            SplitPayment = IsSplitPayment,
            OrderNumber = string.IsNullOrWhiteSpace(OrderNumber) ? null : OrderNumber.Trim(),
            OrderDate = OrderDate?.Date,
            Payment = new()
            {
                Paid = IsPaid,
                PaidAmount = IsPaid ? calculatedLines.Sum(item => item.Amounts.GrossValue) : PaidAmount,
                PaymentDate = IsPaid ? null : PaymentDate?.Date,
                DueDate = DueDate?.Date,
                Method = PaymentMethod
            }
        };

        // For a paid invoice the paid amount is the gross total and the payment date is dropped;
        // otherwise both come from the form.
        body.Lines.AddRange(calculatedLines.Select(item => item.Line));

        // VAT summaries group by rate type and rate value, taking the first line's VatRate object
        // to stand for its group.
        foreach (var summaryGroup in calculatedLines.GroupBy(item => new
        {
            item.Line.VatRate.Type,
            item.Line.VatRate.Rate,
        }))
        {
            body.VatSummaries.Add(new VatSummary
            {
                VatRate = summaryGroup.First().Line.VatRate,
                Net = summaryGroup.Sum(item => item.Amounts.NetValue),
                Vat = summaryGroup.Sum(item => item.Amounts.VatValue),
            });
        }

        return new Invoice
        {
            Header = new Header
            {
                CreatedAt = DateTime.UtcNow
            },
            Seller = new Party
            {
                NIP = SellerNip,
                Name = seller.primaryInfo?.Name.Trim() ?? string.Empty,
                CountryCode = seller.primaryInfo?.CountryCode.Trim() ?? string.Empty,
                AddressLine = seller.primaryInfo?.AddressLine.Trim() ?? string.Empty,
                Email = NullIfWhiteSpace(seller.primaryInfo?.Email ?? string.Empty),
                Phone = NullIfWhiteSpace(seller.primaryInfo?.Phone ?? string.Empty)
            },
            SellerBankAccount = new BankAccountInfo
            {
                BankName = seller.BankAccount?.BankName.Trim() ?? string.Empty,
                AccountNumber = seller.BankAccount?.AccountNumber.Trim() ?? string.Empty,
                Description = seller.BankAccount?.Description.Trim() ?? string.Empty,
                Swift = seller.BankAccount?.Swift.Trim() ?? string.Empty,
            },
            Buyer = BuildBuyer(),
            Receiver = IsReciverPresent ? BuildReceiver() : null,
            ReceiverRole = IsReciverPresent ? ReceiverRole : null,
            Body = body
        };
    }

    /// <summary>
    /// Required fields are trimmed; optional email and phone become null when blank.
    /// </summary>
    private Party BuildBuyer() => new()
    {
        NIP = BuyerNip.Trim(),
        Name = BuyerName.Trim(),
        CountryCode = BuyerCountryCode.Trim(),
        AddressLine = BuyerAddressLine.Trim(),
        Email = NullIfWhiteSpace(BuyerEmail),
        Phone = NullIfWhiteSpace(BuyerPhone)
    };

    private Party BuildReceiver() => new()
    {
        NIP = ReceiverNip.Trim(),
        Name = ReceiverName.Trim(),
        CountryCode = ReceiverCountryCode.Trim(),
        AddressLine = ReceiverAddressLine.Trim(),
        Email = NullIfWhiteSpace(ReceiverEmail),
        Phone = NullIfWhiteSpace(ReceiverPhone)
    };

    /// <summary>
    /// Returns the trimmed value, or null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Every editor added is subscribed so its edits recalculate totals; with
    /// replaceInitialBlankLine, a lone untouched line is swapped out instead of kept.
    /// </summary>
    private void AddLineEditor(InvoiceLineEditorViewModel? line = null, bool replaceInitialBlankLine = false)
    {
        line ??= new();
        line.PropertyChanged += OnLinePropertyChanged;
        if (replaceInitialBlankLine && Lines.Count == 1 && IsInitialBlankLine(Lines[0]))
        {
            // The replaced editor is unsubscribed so it stops triggering recalculation after
            // leaving the list.
            Lines[0].PropertyChanged -= OnLinePropertyChanged;
            Lines[0] = line;
        }
        else
        {
            Lines.Add(line);
        }
        RecalculateSummary();
    }

    /// <summary>
    /// A line counts as untouched only when it has a blank name, unit "szt.", quantity 1, price 0
    /// and the first VAT option; any edit makes it permanent.
    /// </summary>
    private static bool IsInitialBlankLine(InvoiceLineEditorViewModel line) =>
        string.IsNullOrWhiteSpace(line.Name)
        && line.Unit == "szt."
        && line.Quantity == 1
        && line.UnitPrice == 0
        && line.SelectedVatRate == VatRateOption.All[0];

    /// <summary>
    /// Days-after-issue adds the term's days to the issue date, with null days treated as 0; the
    /// Today term uses the current date; other kinds keep the existing due date.
    /// </summary>
    private void UpdateDueDateFromPaymentTerm()
    {
        DueDate = SelectedPaymentTerm.Kind switch
        {
            InvoiceModel.PaymentTermKind.DaysAfterIssue => IssueDate.AddDays(SelectedPaymentTerm.Days.GetValueOrDefault()),
            InvoiceModel.PaymentTermKind.Today => new DateTimeOffset(DateTime.Today),
            _ => DueDate
        };
    }
    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RecalculateSummary();
    }
    /// <summary>
    /// Unlike BuildInvoice, this includes lines with blank names, numbered over the whole list, and
    /// groups them by the editor's VAT label.
    /// </summary>
    private void RecalculateSummary()
    {
        var calculatedLines = CalculateLines(Lines, UseGrossPrices ? PriceCalculation.Gross : PriceCalculation.Net);
        TotalNet = calculatedLines.Sum(item => item.Amounts.NetValue);
        TotalVat = calculatedLines.Sum(item => item.Amounts.VatValue);
        TotalGross = calculatedLines.Sum(item => item.Amounts.GrossValue);

        // The summary collection is rebuilt from scratch on every recalculation, so one line edit
        // replaces every summary entry.
        VatSummaries.Clear();
        foreach (var summaryGroup in calculatedLines.GroupBy(item => item.VatRateLabel))
        {
            VatSummaries.Add(new InvoiceVatSummaryViewModel(
                summaryGroup.Key,
                summaryGroup.Sum(item => item.Amounts.NetValue),
                summaryGroup.Sum(item => item.Amounts.VatValue),
                summaryGroup.Sum(item => item.Amounts.GrossValue)));
        }
    }

    /// <summary>
    /// Numbers the editors 1..n in the order given and pairs each converted line with its
    /// calculated amounts and the VAT label of its editor.
    /// </summary>
    private List<CalculatedInvoiceLine> CalculateLines(
        IEnumerable<InvoiceLineEditorViewModel> editors,
        PriceCalculation priceCalculation)
    {
        return editors
            .Select((editor, index) => new
            {
                Editor = editor,
                Line = editor.ToInvoiceLine(index + 1, priceCalculation)
            })
            .Select(item => new CalculatedInvoiceLine(
                item.Line,
                _invoiceCalculator.Calculate(item.Line),
                item.Editor.SelectedVatRate.Label))
            .ToList();
    }

    partial void OnTotalGrossChanged(decimal value) => OnPropertyChanged(nameof(RemainingAmount));

    /// <summary>
    /// A user edit of the NIP invalidates the looked-up buyer: the other buyer fields are cleared
    /// and the country reset to "PL".
    /// </summary>
    partial void OnBuyerNipChanged(string value)
    {
        if (_isApplyingGusParty)
        {
            return;
        }

        BuyerName = string.Empty;
        BuyerCountryCode = "PL";
        BuyerAddressLine = string.Empty;
        BuyerEmail = string.Empty;
        BuyerPhone = string.Empty;
        BuyerStatusMessage = string.Empty;
    }

    /// <summary>
    /// Only a days-after-issue term depends on the issue date, so other terms keep their due date.
    /// </summary>
    partial void OnIssueDateChanged(DateTimeOffset value)
    {
        if (SelectedPaymentTerm.Kind == InvoiceModel.PaymentTermKind.DaysAfterIssue)
        {
            UpdateDueDateFromPaymentTerm();
        }
    }

    partial void OnSelectedPaymentTermChanged(InvoiceModel.PaymentTermOption value)
    {
        OnPropertyChanged(nameof(IsCustomDueDate));
        UpdateDueDateFromPaymentTerm();
    }

    /// <summary>
    /// Marking the invoice paid drops pending errors on the partial-payment fields, which no longer
    /// apply.
    /// </summary>
    partial void OnIsPaidChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPartialPaymentDetails));
        if (value)
        {
            ClearErrors(nameof(PaidAmount));
            ClearErrors(nameof(PaymentDate));
        }
    }

    partial void OnPaidAmountChanged(decimal? value) => OnPropertyChanged(nameof(RemainingAmount));

    /// <summary>
    /// Switching price mode changes how every line is converted, so totals are recalculated.
    /// </summary>
    partial void OnUseGrossPricesChanged(bool value)
    {
        OnPropertyChanged(nameof(UseNetPrices));
        RecalculateSummary();
    }

    /// <summary>
    /// The rate load is started without being awaited; LoadExchangeRateAsync itself handles
    /// superseding and failures.
    /// </summary>
    partial void OnCurrencyChanged(string value)
    {
        OnPropertyChanged(nameof(IsForeignCurrency));
        LoadExchangeRateAsync();
    }

    partial void OnExchangeRateDateChanged(DateTimeOffset? value) => LoadExchangeRateAsync();

    partial void OnExchangeRateChanged(NbpExchangeRate? value)
    {
        OnPropertyChanged(nameof(ExchangeRateText));
        OnPropertyChanged(nameof(ExchangeRateTableInfo));
    }

    /// <summary>
    /// Removing the receiver clears errors on its three validated fields so they stop blocking the
    /// form.
    /// </summary>
    partial void OnIsReciverPresentChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReceiverPresent));
        if (!value)
        {
            ClearErrors(nameof(ReceiverNip));
            ClearErrors(nameof(ReceiverName));
            ClearErrors(nameof(ReceiverAddressLine));
        }
    }

    /// <summary>
    /// Same clearing as OnBuyerNipChanged, skipped while a GUS lookup or draft replay is writing
    /// the receiver.
    /// </summary>
    partial void OnReceiverNipChanged(string value)
    {
        if (_isApplyingGusReceiver)
        {
            return;
        }

        ReceiverName = string.Empty;
        ReceiverCountryCode = "PL";
        ReceiverAddressLine = string.Empty;
        ReceiverEmail = string.Empty;
        ReceiverPhone = string.Empty;
        ReceiverStatusMessage = string.Empty;
    }

    /// <summary>
    /// Pairs a converted line with its calculated amounts and the VAT label used to group the
    /// on-screen summary.
    /// </summary>
    private sealed record CalculatedInvoiceLine(
        InvoiceLine Line,
        InvoiceLineAmounts Amounts,
        string VatRateLabel);
}
