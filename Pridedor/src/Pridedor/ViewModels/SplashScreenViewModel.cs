/*
 * Drives the start screen in two steps. InitializeAsync awaits the injected start-up delegate
 * while IsBusy is true, and only a successful run sets IsReady, which is the CanExecute condition
 * of StartCommand, so Start can run the UI delegate only after initialisation has finished. On
 * failure the exception is logged, a status text and an error dialog are shown, and IsReady stays
 * false.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pridedor.Services;
using Serilog;

namespace Pridedor.ViewModels;

/// <summary>
/// Start screen: runs the start-up work (initFunc), then opens the main window (uiFunc) when START
/// is pressed.
/// </summary>
public partial class SplashScreenViewModel : ObservableObject
{
    private readonly Func<Task> _initFunc;
    private readonly Func<Task> _uiFunc;
    private readonly CredentialService _credentialService;
    private readonly DialogService _dialogService;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// NotifyCanExecuteChangedFor makes StartCommand re-query IsReady each time it changes; without
    /// it the command would keep its initial disabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _isReady;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public bool IsLicensed => _credentialService.isLicensed;
    public string LicenseOwner => _credentialService.License?.Nip ?? string.Empty;

    public SplashScreenViewModel(Func<Task> initFunc, Func<Task> uiFunc, CredentialService credentialService, DialogService dialogService)
    {
        _initFunc = initFunc;
        _uiFunc = uiFunc;
        _credentialService = credentialService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// Nothing here stops a second call, and a retry would run initFunc again from the start.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        StatusMessage = "Wczytywanie danych...";
        try
        {
            await _initFunc();
            StatusMessage = string.Empty;
            IsReady = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Start-up failed");
            StatusMessage = "Błąd uruchamiania";
            await _dialogService.ShowErrorAsync("Nie udało się uruchomić programu.", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsReady))]
    private Task Start() => _uiFunc();
}
