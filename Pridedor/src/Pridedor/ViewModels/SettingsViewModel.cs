/*
 * Backs the settings window by loading NIP and token from CredentialService, showing the stored
 * certificate, and turning commands into calls on the credential, token, update and dialog
 * services. Every change to NIP, token or certificate goes through SaveCredentials, which stores
 * the values, clears cached KSeF tokens and broadcasts RefreshDataMessage. Licence and update
 * state are never copied: read-only properties read them from the services, and service events
 * raise the matching change notifications, with update events posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using KSeFLibrary.Core;
using Pridedor.Models;
using Pridedor.Services;

namespace Pridedor.ViewModels;

/// <summary>
/// Settings: NIP, KSeF token, certificate, licence code and the program update.
/// </summary>
public partial class SettingsViewModel : ObservableValidator
{
    private readonly CredentialService _credentialService;
    private readonly KsefTokenService _ksefTokenService;
    private readonly UpdateService _updateService;
    private readonly DialogService _dialogService;

    /// <summary>
    /// The regex accepts exactly ten digits, but the attribute does not flag a null or empty value,
    /// so SaveToken checks for a blank NIP separately.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [RegularExpression(@"^\d{10}$", ErrorMessage = "NIP musi składać się z 10 cyfr.")]
    private string? _nip;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTokenEmpty))]
    private string? _token;

    [ObservableProperty] private string? _licenseCode;
    [ObservableProperty] private bool _isCertificatePopupVisible;
    [ObservableProperty] private string? _certificatePath;
    [ObservableProperty] private string? _keyPath;
    [ObservableProperty] private string? _certificatePassword;
    [ObservableProperty] private bool _hasCertificate;
    [ObservableProperty] private string _certificateSubject = string.Empty;
    [ObservableProperty] private string _certificateValidTo = string.Empty;
    [ObservableProperty] private bool _isUpdating;
    [ObservableProperty] private double _updateProgress;

    public SettingsViewModel(CredentialService credentialService, KsefTokenService ksefTokenService,
        UpdateService updateService, DialogService dialogService)
    {
        _credentialService = credentialService;
        _ksefTokenService = ksefTokenService;
        _updateService = updateService;
        _dialogService = dialogService;

        // The backing fields are assigned directly, so construction raises no change notifications
        // and does not run NIP validation.
        _nip = credentialService.Nip;
        _token = credentialService.Token;
        RefreshCertificate();

        // Licence changes notify on the thread that raised the event, while the update handlers
        // below post their work to the UI thread whichever thread raised them.
        _credentialService.LicenseChanged += (_, _) => OnLicenseChanged();
        _updateService.UpdateStatusChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(IsUpdateAvailable));
            OnPropertyChanged(nameof(LatestVersion));
        });
        _updateService.DownloadProgressChanged += (_, progress) => Dispatcher.UIThread.Post(() => UpdateProgress = progress);
    }

    public string CurrentVersion => _updateService.AppVersion;
    public string LatestVersion => _updateService.FetchedAppVersion ?? string.Empty;
    public bool IsUpdateAvailable => _updateService.IsUpdateAvailable;
    public bool IsLicensed => _credentialService.isLicensed;
    public bool IsLicenseInputEnabled => !IsLicensed;
    public bool IsTokenEmpty => string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// Owner and expiry (formatted dd.MM.yyyy) appear only when a licence object exists and the
    /// service also reports it licensed; otherwise the demo text is shown.
    /// </summary>
    public string LicenseInfo => _credentialService.License is { } license && IsLicensed
        ? $"Licencja dla NIP {license.Nip} ważna do {license.ExpiresOn:dd.MM.yyyy}"
        : "Wersja demo: odczyt faktur z ostatnich 7 dni";

    private void OnLicenseChanged()
    {
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(IsLicenseInputEnabled));
        OnPropertyChanged(nameof(LicenseInfo));
    }

    /// <summary>
    /// When the certificate is gone, only HasCertificate turns false, and the previous subject and
    /// date stay in their properties.
    /// </summary>
    private void RefreshCertificate()
    {
        var certificate = _credentialService.Certificate;
        HasCertificate = certificate != null;
        if (certificate == null) return;
        var info = CertificateInfo.FromCertificate(certificate);
        CertificateSubject = info.IssuedTo;
        CertificateValidTo = info.ValidTo.ToString("dd.MM.yyyy");
    }

    /// <summary>
    /// Stores new credentials and drops the cached KSeF tokens, so the next load signs in with them.
    /// </summary>
    private async Task SaveCredentials(string? token, string? keyPassword)
    {
        // NIP is trimmed here, so every save path stores a trimmed NIP, while callers decide how
        // token and password are passed.
        _credentialService.SaveCredentials(Nip?.Trim(), token, keyPassword);
        // The refresh message is sent only after the cached tokens are cleared, so a listener that
        // reloads at once cannot reuse them.
        await _ksefTokenService.ClearTokens();
        WeakReferenceMessenger.Default.Send(new RefreshDataMessage());
    }

    [RelayCommand]
    private async Task SaveToken()
    {
        // Nip is the only property with a validation attribute, so HasErrors reflects the
        // ten-digit rule, and the blank check covers what that rule lets through.
        ValidateAllProperties();
        if (HasErrors || string.IsNullOrWhiteSpace(Nip))
        {
            await _dialogService.ShowErrorAsync("Podaj poprawny NIP.");
            return;
        }
        // The stored key password is passed back unchanged, so saving a token leaves the
        // certificate credentials as they were.
        await SaveCredentials(Token?.Trim(), _credentialService.KeyPassword);
        await _dialogService.ShowInfoAsync("Zapisano dane logowania do KSeF.");
    }

    [RelayCommand]
    private async Task ClearToken()
    {
        // Setting the property first also updates IsTokenEmpty, and the save stores a null token
        // together with the current NIP field and the stored key password.
        Token = null;
        await SaveCredentials(null, _credentialService.KeyPassword);
    }

    [RelayCommand]
    private void ShowCertificatePopup() => IsCertificatePopupVisible = true;

    [RelayCommand]
    private void CloseCertificatePopup() => IsCertificatePopupVisible = false;

    /// <summary>
    /// When the picker yields null, the previous path is kept.
    /// </summary>
    [RelayCommand]
    private async Task SelectCertificate() =>
        CertificatePath = await FileService.SelectedFile(new List<string> { "*.crt", "*.pem", "*.cer" }) ?? CertificatePath;

    [RelayCommand]
    private async Task SelectKey() =>
        KeyPath = await FileService.SelectedFile(new List<string> { "*.key", "*.pem" }) ?? KeyPath;

    [RelayCommand]
    private async Task AddCertificate()
    {
        try
        {
            // The files are read with the password first, so a wrong password or file is refused
            // before anything is copied.
            using (KSeFLibrary.Core.CredentialsData.LoadCertificateFiles(CertificatePath ?? string.Empty, KeyPath ?? string.Empty, CertificatePassword ?? string.Empty)) { }
            // Both copies overwrite any certificate and key already stored at the locations
            // returned by FileService.
            File.Copy(CertificatePath!, FileService.GetCertPath(), true);
            File.Copy(KeyPath!, FileService.GetCertKeyPath(), true);
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Nie udało się dodać certyfikatu.", ex.Message);
            return;
        }
        // The password is stored only after both files are in place, and the current token is
        // kept.
        await SaveCredentials(_credentialService.Token, CertificatePassword);
        RefreshCertificate();
        IsCertificatePopupVisible = false;
        // The inputs are cleared only on success, so after an error the user can correct the
        // password without picking the files again.
        CertificatePath = KeyPath = CertificatePassword = null;
    }

    [RelayCommand]
    private async Task DeleteCertificate()
    {
        // File.Delete does not throw when the file itself is absent, so this command also runs
        // when no certificate was added, and it then stores a null key password.
        File.Delete(FileService.GetCertPath());
        File.Delete(FileService.GetCertKeyPath());
        await SaveCredentials(_credentialService.Token, null);
        RefreshCertificate();
    }

    [RelayCommand]
    private async Task ActivateLicense()
    {
        // ActivateLicense returns null on success and a message on failure. IsLicensed and
        // LicenseInfo are refreshed by the LicenseChanged handler, not by this command.
        var error = _credentialService.ActivateLicense(LicenseCode?.Trim() ?? string.Empty);
        if (error != null)
        {
            await _dialogService.ShowErrorAsync(error);
            return;
        }
        LicenseCode = null;
        await _dialogService.ShowInfoAsync("Licencja została aktywowana.");
    }

    [RelayCommand]
    private void ClearLicense() => _credentialService.ClearLicense();

    [RelayCommand]
    private async Task Update()
    {
        // IsUpdating goes back to false in finally whether StartUpdate completes or throws.
        IsUpdating = true;
        try
        {
            await _updateService.StartUpdate();
        }
        catch (Exception ex)
        {
            await _dialogService.ShowErrorAsync("Aktualizacja nie powiodła się.", ex.Message);
        }
        finally
        {
            IsUpdating = false;
        }
    }

    /// <summary>
    /// The view model only sends CloseSettingsWindowMessage and leaves the closing to whatever
    /// receives it.
    /// </summary>
    [RelayCommand]
    private void Close() => WeakReferenceMessenger.Default.Send(new CloseSettingsWindowMessage());
}
