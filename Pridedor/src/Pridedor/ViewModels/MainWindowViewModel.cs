/*
 * Coordinates the main window by holding the injected invoice list view model and building an
 * actions view model from the other services. It keeps an update badge and a licence flag in step
 * with service events. Initialize is meant to run after construction: it sets the badge and, only
 * when authentication is possible, loads invoices. The save command hands the list's invoices and
 * selected date frame to the actions view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pridedor.Services;

namespace Pridedor.ViewModels;

/// <summary>
/// Główny ViewModel aplikacji — delegacja do InvoiceListViewModel i InvoiceActionsViewModel.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private readonly CredentialService _credentialService;
    private readonly UpdateService _updateService;
    private readonly DialogService _dialogService;

    public InvoiceListViewModel InvoiceList { get; }
    public InvoiceActionsViewModel Actions { get; }

    [ObservableProperty]
    private bool _isSettingsOpen;

    [ObservableProperty]
    private bool _isUpdateBadgeVisible;

    public bool isLicensed => _credentialService.isLicensed;

    public MainWindowViewModel(
        KsefService ksefService,
        InvoiceListViewModel invoiceListViewModel,
        DialogService dialogService,
        CredentialService credentialService,
        DocumentActionService documentActionService,
        SentInvoiceStore sentInvoiceStore,
        UpdateService updateService)
    {
        _credentialService = credentialService ?? throw new ArgumentNullException(nameof(credentialService));
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

        InvoiceList = invoiceListViewModel ?? throw new ArgumentNullException(nameof(invoiceListViewModel));
        Actions = new InvoiceActionsViewModel(
            ksefService,
            documentActionService,
            dialogService,
            sentInvoiceStore);

        // The badge update is dispatched to the UI thread, so the bound property is set there
        // whichever thread raises the event.
        _updateService.UpdateStatusChanged += (s, e) =>
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsUpdateBadgeVisible = _updateService.IsMajorOrMinorUpdateAvailable;
            });

        // isLicensed is computed rather than stored, so its change notification must be raised by
        // hand, or bindings keep the old value.
        _credentialService.LicenseChanged += (_, _) => OnPropertyChanged(nameof(isLicensed));
    }

    public async Task Initialize()
    {
        // The event handler only reacts to later changes, so the current state is read here once.
        IsUpdateBadgeVisible = _updateService.IsMajorOrMinorUpdateAvailable;

        // When authentication is not possible, no load runs and the list stays as it is.
        if (_credentialService.CanAuthenticate)
            await InvoiceList.LoadInvoicesCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task SaveExportList()
        => await Actions.SaveExportList(InvoiceList.Invoices, InvoiceList.SelectedDateFrame);
}
