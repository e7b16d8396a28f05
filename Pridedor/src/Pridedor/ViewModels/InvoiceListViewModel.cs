/*
 * Loads KSeF invoice metadata for the selected date range and mode, where purchase queries
 * Subject2 and sale queries Subject1. It keeps the raw results per mode, together with the date
 * frame they were loaded for, and turns them into filtered wrapper lists and totals for the view.
 * Time-frame presets, edits to the live DateFrame, mode switches, license changes and messenger
 * events all end in LoadInvoices. LoadInvoices reuses the cached list when the date frame matches
 * and otherwise fetches a new one; then UpdateInvoices rebuilds the seller options and calls
 * BuildWrappers. A single CancellationTokenSource lets a newer load make an older one discard its
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using KSeF.Client.Core.Models.Invoices;
using Pridedor.Models;
using Pridedor.Services;
using Microsoft.Extensions.Logging;



namespace Pridedor.ViewModels;

public partial class InvoiceListViewModel : ObservableObject
{
    private readonly KsefQueryService _ksefQueryService;
    private readonly CredentialService _credentialService;
    private readonly DialogService _dialogService;
    private readonly ConfigService _configService;
    private readonly InvoiceInfoService _paymentService;
    private readonly ILogger<InvoiceListViewModel> _logger;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Only wrappers whose invoice has a KsefNumber count toward InvoiceCount and the four totals.
    /// Other currencies fall into no total. Example: PLN net 100 with a number, EUR net 50 with a
    /// number, and PLN net 30 without one give a count of 2, TotalNetPLN 100 and TotalNetEUR 50.
    /// </summary>
    public int InvoiceCount => Invoices?.Count(x => x.Invoice.KsefNumber != null) ?? 0;
    public decimal TotalNetPLN => Invoices?.Sum(x => x.Invoice.Currency == "PLN" && x.Invoice.KsefNumber != null ? x.Invoice.NetAmount : 0) ?? 0;
    public decimal TotalNetEUR => Invoices?.Sum(x => x.Invoice.Currency == "EUR" && x.Invoice.KsefNumber != null? x.Invoice.NetAmount : 0) ?? 0;
    public decimal TotalGrossPLN => Invoices?.Sum(x => x.Invoice.Currency == "PLN" && x.Invoice.KsefNumber != null ? x.Invoice.GrossAmount : 0) ?? 0;
    public decimal TotalGrossEUR => Invoices?.Sum(x => x.Invoice.Currency == "EUR" && x.Invoice.KsefNumber != null ? x.Invoice.GrossAmount : 0) ?? 0;
    /// <summary>
    /// This is judged on gross totals only, so it is true when no numbered PLN or EUR invoice is
    /// present.
    /// </summary>
    public bool isTotalZero => TotalGrossEUR == 0 && TotalGrossPLN == 0;
    public bool isLicensed => _credentialService.isLicensed;

    /// <summary>
    /// Assigning a new list here raises change notifications for the count and every total that
    /// depends on it. The setter is private, so only BuildWrappers and the constructor replace it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InvoiceCount))]
    [NotifyPropertyChangedFor(nameof(TotalNetPLN))]
    [NotifyPropertyChangedFor(nameof(TotalGrossPLN))]
    [NotifyPropertyChangedFor(nameof(TotalGrossEUR))]
    [NotifyPropertyChangedFor(nameof(TotalNetEUR))]
    [NotifyPropertyChangedFor(nameof(isTotalZero))]
    public partial IEnumerable<InvoiceSummaryWrapper> Invoices { get; private set; } = Array.Empty<InvoiceSummaryWrapper>();

    /// <summary>
    /// Holds the sale-mode pending sent invoices that are not yet accepted; BuildWrappers fills it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSentInvoices))]
    public partial IEnumerable<InvoiceSummaryWrapper> SentInvoices { get; private set; } = Array.Empty<InvoiceSummaryWrapper>();

    [ObservableProperty]
    private InvoiceSummaryWrapper? _selectedInvoice;

    [ObservableProperty]
    private InvoiceSummaryWrapper? _selectedSentInvoice;

    [ObservableProperty]
    private IEnumerable<SellerOption> _sellerOptions;

    [ObservableProperty]
    private SellerOption? _selectedSeller;

    [ObservableProperty]
    private DateFrame _selectedDateFrame;

    /// <summary>
    /// This belongs to the most recent LoadInvoices call, which replaces it. The next LoadInvoices
    /// call or ForceLoadInvoices cancels it.
    /// </summary>
    private CancellationTokenSource? _loadingCts;


    /// <summary>
    /// This holds the sale invoices from the last fetch. Its cache key, _rawSaleDateFrame, is
    /// recorded in UpdateInvoices and cleared by ForceLoadInvoices to force a refetch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RawInvoices))]
    private IEnumerable<InvoiceSummary>? _rawSaleInvoices;
    private DateFrame? _rawSaleDateFrame;

    /// <summary>
    /// The purchase counterpart of the sale cache, keyed by _rawPurchaseDateFrame.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RawInvoices))]
    private IEnumerable<InvoiceSummary>? _rawPurchaseInvoices;
    private DateFrame? _rawPurchaseDateFrame;

    /// <summary>
    /// Picks the cached list for the current mode; it is null until that mode has loaded once.
    /// </summary>
    public IEnumerable<InvoiceSummary>? RawInvoices => _selectedMode == ModeType.Sale ? RawSaleInvoices : RawPurchaseInvoices;

    /// <summary>
    /// The starting state is the previous month in purchase mode, until SetDateRangeBasedOnLicense
    /// applies the saved or unlicensed range.
    /// </summary>
    private TimeFrameType _selectedTimeFrame = TimeFrameType.PreviousMonth;
    private ModeType _selectedMode = ModeType.Purchase;
    public bool IsSale => _selectedMode == ModeType.Sale;
    public bool HasSentInvoices => IsSale && SentInvoices.Any();

    public InvoiceListViewModel(
        KsefQueryService ksefQueryService,
        CredentialService credentialService,
        DialogService dialogService,
        ConfigService configService,
        InvoiceInfoService paymentService,
        ILogger<InvoiceListViewModel> logger)
    {
        _ksefQueryService = ksefQueryService ?? throw new ArgumentNullException(nameof(ksefQueryService));
        _credentialService = credentialService ?? throw new ArgumentNullException(nameof(credentialService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Invoices holds an empty list before SetDateRangeBasedOnLicense runs. That call can start
        // a load right away, and assigning SelectedDateFrame attaches the date-edit handler.
        Invoices = new List<InvoiceSummaryWrapper>();
        SetDateRangeBasedOnLicense();
        WeakReferenceMessenger.Default.Register<RefreshDataMessage>(this, (_, _) =>
        {
            // Fire-and-forget. The forced load skips the cached list, which may be of other credentials;
            // it drops the request while a load is busy.
            ForceLoadInvoicesCommand.ExecuteAsync(null);
        });
        // Rebuilds from the cached raw list without fetching, so changed pending sent records show
        // up in sale mode.
        WeakReferenceMessenger.Default.Register<SentInvoiceChangedMessage>(this, (_, _) =>
        {
            if(SelectedMode == ModeType.Sale) UpdateInvoices();
        });
        // Skipped while a load is running; that load calls UpdateInvoices when it finishes.
        WeakReferenceMessenger.Default.Register<SentInvoiceRemovedMessage>(this, (_, _) =>
        {
            if(SelectedMode == ModeType.Sale && !IsBusy) UpdateInvoices();
        });

        _credentialService.LicenseChanged += (_, _) => LicenseChanged();
    }

    /// <summary>
    /// Setting this raises notifications for both the type and its index. It then starts
    /// HandleTimeFrameChangeAsync without awaiting it, so the load runs after the setter returns.
    /// </summary>
    public TimeFrameType SelectedTimeFrame
    {
        get => _selectedTimeFrame;
        set
        {
            if (_selectedTimeFrame != value)
            {
                _selectedTimeFrame = value;
                OnPropertyChanged(nameof(SelectedTimeFrame));
                OnPropertyChanged(nameof(TimeFrameIndex));
                HandleTimeFrameChangeAsync();
            }
        }
    }

    /// <summary>
    /// Maps the view's selector index: 0 is PreviousMonth, 1 is CurrentMonth, and any other value
    /// is Custom. For example, setting 5 selects Custom, which then reads back as 2.
    /// </summary>
    public int TimeFrameIndex
    {
        get => SelectedTimeFrame switch
        {
            TimeFrameType.PreviousMonth => 0,
            TimeFrameType.CurrentMonth => 1,
            _ => 2
        };
        set
        {
            switch (value)
            {
                case 0:
                    SelectedTimeFrame = TimeFrameType.PreviousMonth;
                    break;
                case 1:
                    SelectedTimeFrame = TimeFrameType.CurrentMonth;
                    break;
                default:
                    SelectedTimeFrame = TimeFrameType.Custom;
                    break;
            }
        }
    }

    /// <summary>
    /// For a preset, this saves the choice into the config through a `with` copy and replaces
    /// SelectedDateFrame with the preset range before loading. Custom saves nothing.
    /// </summary>
    private async Task HandleTimeFrameChangeAsync()
    {
        switch (SelectedTimeFrame)
        {
            case TimeFrameType.CurrentMonth:
                _configService.Config = _configService.Config with { TimeFrame = TimeFrameType.CurrentMonth };
                SelectedDateFrame = DateUtils.GetCurrentMonthRange();
                break;

            case TimeFrameType.PreviousMonth:
                _configService.Config = _configService.Config with { TimeFrame = TimeFrameType.PreviousMonth };
                SelectedDateFrame = DateUtils.GetPreviousMonthRange();
                break;
            
        
            // custom - date and raw frame already updated by date updates from view model
            case TimeFrameType.Custom:
                break;
        }
        await LoadInvoices();
    }

    /// <summary>
    /// _selectedMode is updated before the selections are cleared. When a non-null SelectedSeller
    /// is cleared, OnSelectedSellerChanged rebuilds the lists from the new mode's cached data.
    /// LoadInvoicesCommand then serves that mode from its cache or fetches it.
    /// </summary>
    public ModeType SelectedMode
    {
        get => _selectedMode;
        set
        {
            if (_selectedMode != value)
            {
                _selectedMode = value;
                OnPropertyChanged(nameof(SelectedMode));
                OnPropertyChanged(nameof(IsSale));
                OnPropertyChanged(nameof(HasSentInvoices));
                OnPropertyChanged(nameof(ModeIndex));

                SelectedInvoice = null;
                SelectedSentInvoice = null;
                SelectedSeller = null;

                LoadInvoicesCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// 0 is purchase and 1 is sale; any value other than 1 selects purchase.
    /// </summary>
    public int ModeIndex
    {
        get => SelectedMode == ModeType.Purchase ? 0 : 1;
        set => SelectedMode = value == 1 ? ModeType.Sale : ModeType.Purchase;
    }



    /// <summary>
    /// Notifies isLicensed and then reapplies the date range, which may start a new load.
    /// </summary>
    public void LicenseChanged()
    {
        OnPropertyChanged(nameof(isLicensed));
        SetDateRangeBasedOnLicense();
    }

    /// <summary>
    /// Keeps at most one selection across the two lists. Clearing to null does not touch the other
    /// selection, so the two handlers do not loop.
    /// </summary>
    partial void OnSelectedInvoiceChanged(InvoiceSummaryWrapper? value)
    {
        if (value != null) SelectedSentInvoice = null;
    }

    partial void OnSelectedSentInvoiceChanged(InvoiceSummaryWrapper? value)
    {
        if (value != null) SelectedInvoice = null;
    }

    /// <summary>
    /// A seller filter change only re-filters the cached list and recomputes pending sent invoices;
    /// it does not query KSeF.
    /// </summary>
    partial void OnSelectedSellerChanged(SellerOption? value)
    {
        if (RawInvoices == null) return;
        BuildWrappers(RawInvoices, GetPendingSentInvoices(RawInvoices));
    }

    /// <summary>
    /// Only the current DateFrame's edits reach OnInternalDateChanged. Unhooking the old frame
    /// keeps a replaced frame from starting loads.
    /// </summary>
    partial void OnSelectedDateFrameChanged(DateFrame? oldValue, DateFrame newValue)
    {
        if (oldValue != null) oldValue.PropertyChanged -= OnInternalDateChanged;
        if (newValue != null) newValue.PropertyChanged += OnInternalDateChanged;
    }

    /// <summary>
    /// Writing From or To below raises PropertyChanged again and re-enters this handler. The nested
    /// call starts its load first. The later call cancels it and loads again, or is served from the
    /// cache.
    /// </summary>
    private async void OnInternalDateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // If From moved past To, To becomes one month after From. Then the span is capped at three
        // months: To becomes whichever is earlier, From plus three months or today's date. The
        // error dialog is not awaited, so the correction goes on while it is shown.
        if (e.PropertyName == nameof(DateFrame.From))
        {
            // timezone changes
            if (SelectedDateFrame.From > SelectedDateFrame.To)
            {
                SelectedDateFrame.To = SelectedDateFrame.From.AddMonths(1);
            }

            // future dates
            SelectedDateFrame.MakeNotFuture();
            if (SelectedDateFrame.To > SelectedDateFrame.From.AddMonths(3))
            {
                _dialogService.ShowErrorAsync("Błąd", $"Maksymalny przedział czasowy w KSeF wynosi 3 miesiące. Zmieniono odpowiednio datę końcową.");
                var targetDate = SelectedDateFrame.From.AddMonths(3) > DateTimeOffset.Now.Date
                    ? DateTimeOffset.Now.Date
                    : SelectedDateFrame.From.AddMonths(3);
                SelectedDateFrame.To = targetDate;
            }
            // If this changes the time frame to a preset, the setter replaces the date frame and
            // starts a load. The call below then replaces that load or uses the cache.
            SetTimeFrameIfSelectedDateFrameMatchesPreset();
            await LoadInvoices();
        }
        else if (e.PropertyName == nameof(DateFrame.To))
        {
            // timezone changes
            if (SelectedDateFrame.From > SelectedDateFrame.To)
            {
                // The mirror case: To moved before From, so From becomes one month before To.
                SelectedDateFrame.From = SelectedDateFrame.To.AddMonths(-1);
            }

            // future dates
            SelectedDateFrame.MakeNotFuture();
          
            if (SelectedDateFrame.To > SelectedDateFrame.From.AddMonths(3))
            {
                _dialogService.ShowErrorAsync("Błąd", $"Maksymalny przedział czasowy w KSeF wynosi 3 miesiące. Zmieniono odpowiednio datę początkową.");
                // From becomes To minus three months, unless that would lie after today's date, in
                // which case From becomes today.
                var targetDate = SelectedDateFrame.To.AddMonths(-3) > DateTimeOffset.Now.Date
                    ? DateTimeOffset.Now.Date
                    : SelectedDateFrame.To.AddMonths(-3);
                SelectedDateFrame.From = targetDate;
            }
            SetTimeFrameIfSelectedDateFrameMatchesPreset();
            await LoadInvoices();
        }
    }

    /// <summary>
    /// Matches the edited range by date against both presets, so a hand-entered full current month
    /// still shows as CurrentMonth. The SelectedTimeFrame setter acts only when the value changes.
    /// </summary>
    private void SetTimeFrameIfSelectedDateFrameMatchesPreset()
    {
        if (SelectedDateFrame.EqualsDate(DateUtils.GetCurrentMonthRange()))
            SelectedTimeFrame = TimeFrameType.CurrentMonth;
        else if (SelectedDateFrame.EqualsDate(DateUtils.GetPreviousMonthRange()))
            SelectedTimeFrame = TimeFrameType.PreviousMonth;
        else
            SelectedTimeFrame = TimeFrameType.Custom;
    }

    /// <summary>
    /// When licensed, this restores the saved time frame. A saved Custom gets the current-month
    /// range while the type stays Custom. When unlicensed, the date frame is set before the type,
    /// so the load that the Custom setter starts uses the unlicensed range.
    /// </summary>
    public void SetDateRangeBasedOnLicense()
    {
        if (isLicensed)
        {
            // A change to a preset here already sets the date frame and starts a load. The
            // assignment below then replaces the frame again with the same range.
            SelectedTimeFrame = _configService.Config.TimeFrame;
            SelectedDateFrame = SelectedTimeFrame switch
            {
                TimeFrameType.CurrentMonth => DateUtils.GetCurrentMonthRange(),
                TimeFrameType.PreviousMonth => DateUtils.GetPreviousMonthRange(),
                _ => DateUtils.GetCurrentMonthRange()
            };
        }
        else
        {
            SelectedDateFrame = DateUtils.GetUnlicensedDateRange();
            SelectedTimeFrame = TimeFrameType.Custom;
        }
    }

    /// <summary>
    /// Works on a ToList snapshot of the current mode's raw list and returns early if that mode has
    /// never loaded. It rebuilds the seller options, records the cache key and then builds the
    /// wrappers.
    /// </summary>
    private void UpdateInvoices()
    {
        var ksefInvoices = RawInvoices?.ToList();
        if (ksefInvoices == null) return;

        var pendingSent = GetPendingSentInvoices(ksefInvoices);

        if (SelectedMode == ModeType.Purchase)
        {
            // The label is "Nip: " plus the seller's NIP, the same format FilterInvoices compares.
            // Distinct removes duplicates by SellerOption's own equality, and invoices without a
            // seller name or NIP are left out.
            SellerOptions = ksefInvoices
                .Where(x => !string.IsNullOrEmpty(x.Seller?.Name!) && !string.IsNullOrEmpty(x.Seller?.Nip!))
                .Select(x => new SellerOption(x.Seller.Name ?? "-", "Nip: " + (x.Seller.Nip ?? "-")))
                .Distinct()
                .OrderBy(x => x.Name)
                .ToList();

            // Cloned so that later edits to the live SelectedDateFrame do not change the cache
            // key.
            _rawPurchaseDateFrame = SelectedDateFrame.Clone();
        }
        else if (SelectedMode == ModeType.Sale)
        {
            // Buyers of pending sent invoices are included too. Their label is "Type: Value" of
            // the buyer identifier, which must match the string FilterInvoices builds.
            SellerOptions = ksefInvoices.Concat(pendingSent.Select(x => x.Summary))
                .Where(x => !string.IsNullOrEmpty(x.Buyer?.Name!) && !string.IsNullOrEmpty(x.Buyer?.Identifier?.Value!))
                .Select(x => new SellerOption(
                    x.Buyer!.Name ?? "-",
                    $"{x.Buyer.Identifier!.Type}: {x.Buyer.Identifier.Value ?? "-"}"))
                .Distinct()
                .OrderBy(x => x.Name)
                .ToList();

            _rawSaleDateFrame = SelectedDateFrame.Clone();
        }

        BuildWrappers(ksefInvoices, pendingSent);
    }

    /// <summary>
    /// Each pending sent invoice is passed through the seller filter one at a time. The unaccepted
    /// ones go to SentInvoices. The accepted ones are placed ahead of the filtered KSeF invoices in
    /// Invoices. Both lists are materialized, so the totals enumerate a fixed list.
    /// </summary>
    private void BuildWrappers(IEnumerable<InvoiceSummary> rawInvoices, IReadOnlyList<PendingSentInvoice> pendingSent)
    {
        var matched = pendingSent
            .Where(x => FilterInvoices([x.Summary]).Any())
            .Select(x => new InvoiceSummaryWrapper(x.Summary, _paymentService) { SentRecord = x.Record })
            .ToList();

        var filteredKsef = FilterInvoices(rawInvoices)
            .Select(invoice => new InvoiceSummaryWrapper(invoice, _paymentService));


        SentInvoices = matched.Where(x => !x.IsAccepted).ToList();
        Invoices = matched.Where(x => x.IsAccepted).Concat(filteredKsef).ToList();
    }

    /// <summary>
    /// Only sale mode has pending sent invoices; purchase mode gets an empty list.
    /// </summary>
    private IReadOnlyList<PendingSentInvoice> GetPendingSentInvoices(IEnumerable<InvoiceSummary> ksefInvoices)
        => SelectedMode == ModeType.Sale
            ? _ksefQueryService.GetPendingSentInvoices(ksefInvoices, SelectedDateFrame)
            : Array.Empty<PendingSentInvoice>();

    /// <summary>
    /// With no seller selected, the collection passes through unchanged. Otherwise it rebuilds the
    /// label for the current mode and compares both name and label exactly.
    /// </summary>
    private IEnumerable<InvoiceSummary> FilterInvoices(IEnumerable<InvoiceSummary> invoicesCollection)
    {
        if (SelectedSeller != null)
        {
            if (SelectedMode == ModeType.Sale)
                return invoicesCollection.Where(x =>
                    x.Buyer?.Name == SelectedSeller.Name &&
                    $"{x.Buyer?.Identifier?.Type}: {x.Buyer?.Identifier?.Value}" == SelectedSeller.Nip);

            if (SelectedMode == ModeType.Purchase)
                return invoicesCollection.Where(x =>
                    x.Seller?.Name == SelectedSeller.Name &&
                    "Nip: " + x.Seller?.Nip == SelectedSeller.Nip);
        }
        return invoicesCollection;
    }

    /// <summary>
    /// Ignored while a load is busy. It disposes any leftover token source and sets the field to
    /// null, so LoadInvoices does not cancel or dispose it again. Clearing the current mode's cache
    /// key makes LoadInvoices fetch instead of reusing the cache.
    /// </summary>
    [RelayCommand]
    private async Task ForceLoadInvoices()
    {
        if (IsBusy)
            return;

        if (_loadingCts != null)
        {
            _loadingCts.Cancel();
            _loadingCts.Dispose();
            _loadingCts = null;
        }

        if (SelectedMode == ModeType.Sale)
            _rawSaleDateFrame = null;
        else if(SelectedMode == ModeType.Purchase)
            _rawPurchaseDateFrame = null;

        await LoadInvoices();
    }

    [RelayCommand]
    private async Task LoadInvoices()
    {
        // Sample mode fills both raw lists with the same sample set. It needs no credentials and
        // does not use the cache.
        if(SampleInvoiceData.UseSampleInvoices)
        {
            IsBusy = true;
            try
            {
                RawPurchaseInvoices = SampleInvoiceData.Invoices;
                RawSaleInvoices = SampleInvoiceData.Invoices;
                UpdateInvoices();
                WeakReferenceMessenger.Default.Send(new ResizeColumnMessage());
                _logger.LogDebug("Loaded {count} sample invoices", SampleInvoiceData.Invoices.Count);
            }
            finally
            {
                IsBusy = false;
            }
            return;
        }

        // Without credentials nothing is fetched, and the current lists stay as they are. A load
        // still running is canceled below, so its results are not stored for another mode or range.
        if (!_credentialService.CanAuthenticate)
            return;

        // Cancelling the previous load makes it drop its result at the check after its await, so
        // only the newest load stores data.
        if (_loadingCts != null)
        {
            _loadingCts.Cancel();
            _loadingCts.Dispose();
        }

        _loadingCts = new CancellationTokenSource();
        var token = _loadingCts.Token;

        try
        {

            // IsBusy is set inside the try, so the finally resets it even on the early cache
            // return. The cache is used only when the current mode's stored key matches
            // SelectedDateFrame by date.
            IsBusy = true;
            // use cached invoices
            if ((SelectedMode == ModeType.Sale && _rawSaleDateFrame != null && SelectedDateFrame.EqualsDate(_rawSaleDateFrame)) ||
                (SelectedMode == ModeType.Purchase && _rawPurchaseDateFrame != null && SelectedDateFrame.EqualsDate(_rawPurchaseDateFrame)))
            {
                UpdateInvoices();
                return;
            }


            // Purchase queries Subject2 and sale queries Subject1.
            var filters = new InvoiceQueryFilters()
            {
                DateRange = SelectedDateFrame.ToDateRange(),
                SubjectType = SelectedMode == ModeType.Purchase ? InvoiceSubjectType.Subject2 : InvoiceSubjectType.Subject1
            };

            _logger.LogDebug($"Quering invoices with filters: DateType={filters.DateRange.DateType}, From={filters.DateRange.From}, To={filters.DateRange.To}, SubjectType={filters.SubjectType}");
            // The mode is read again after the await to choose the target list. A mode change
            // would have started a new load and cancelled this token, so the check above stops a
            // cancelled load from storing its result.
            var data = await _ksefQueryService.GetInvoiceMetadata(filters, token);
            if (token.IsCancellationRequested)
                return;

            if (SelectedMode == ModeType.Purchase)
                RawPurchaseInvoices = data;
            else if (SelectedMode == ModeType.Sale)
                RawSaleInvoices = data;

            UpdateInvoices();
            // Sent after the lists are rebuilt so the view can fit its columns to the new rows.
            WeakReferenceMessenger.Default.Send(new ResizeColumnMessage());
            _logger.LogDebug($"Loaded {data.Count()} invoices");
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is expected when a newer load replaces this one, so it is only logged.
            _logger.LogDebug("Invoice loading cancelled: {err}", ex.Message);
        }
        catch (Exception ex)
        {
            // Other failures show an error dialog and leave the earlier lists and cache as they
            // were.
            await _dialogService.ShowErrorAsync("Błąd pobierania faktur", ex.Message);
            _logger.LogError($"Error loading ivoice data: {ex.Message}");
            return;
        }
        finally
        {
            // A cancelled load leaves IsBusy as it is, because the load that replaced it is still
            // running and resets the flag in its own finally.
            if (!token.IsCancellationRequested)
            {
                IsBusy = false;
            }
        }
    }
}
