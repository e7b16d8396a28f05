using System;
using System.Security.Cryptography.X509Certificates;
using KSeFLibrary.Core.Exceptions;
using Pridedor.Models;

namespace Pridedor.Services;

/// <summary>
/// Keeps the user's KSeF credentials and licence (CredentialsData) through the app's storage and
/// answers whether the program may authenticate and whether it is licensed.
/// </summary>
public class CredentialService
{
    private const string CredentialsFileName = "credentials.data";
    // The licence secret is not part of the repository; keys signed with another secret are refused.
    private const string LicenseSecret = "pridedor-license-secret-not-in-repository";

    private readonly IStorageService _storageService;
    private readonly LicenseManager _licenseManager = new(LicenseSecret);
    private CredentialsData _data;
    private X509Certificate2? _certificate;
    private bool _certificateLoaded;

    public event EventHandler? LicenseChanged;

    public CredentialService(IStorageService storageService)
    {
        _storageService = storageService;
        _data = _storageService.Load<CredentialsData>(CredentialsFileName) ?? new CredentialsData();
    }

    public string? Nip => _data.Nip;
    public string? Token => _data.Token;
    public string? KeyPassword => _data.KeyPassword;
    public LicenseData? License => _data.License;

    public bool isLicensed =>
        _data.License is { } license && license.Nip == _data.Nip && license.ExpiresOn > DateTime.Now;

    /// <summary>
    /// Loaded from the certificate files once and kept until the credentials are saved again, which
    /// is how the settings add or delete the files.
    /// </summary>
    public X509Certificate2? Certificate
    {
        get
        {
            if (_certificateLoaded)
                return _certificate;
            try
            {
                _certificate = KSeFLibrary.Core.CredentialsData.LoadCertificateFiles(
                    FileService.GetCertPath(), FileService.GetCertKeyPath(), _data.KeyPassword ?? string.Empty);
            }
            catch
            {
                _certificate = null;
            }
            _certificateLoaded = true;
            return _certificate;
        }
    }

    public bool HasUsableCertificate =>
        Certificate is { HasPrivateKey: true } certificate && certificate.NotAfter > DateTime.Now;

    public bool CanAuthenticate =>
        !string.IsNullOrWhiteSpace(_data.Nip) && (HasUsableCertificate || !string.IsNullOrWhiteSpace(_data.Token));

    /// <summary>
    /// Throws MissingCredentialsException when the stored data is not enough to sign in to KSeF.
    /// </summary>
    public void ThrowLoadDataConditions()
    {
        if (string.IsNullOrWhiteSpace(_data.Nip))
            throw new MissingCredentialsException("Brak nipu.");
        if (!HasUsableCertificate && string.IsNullOrWhiteSpace(_data.Token))
            throw new MissingCredentialsException("Brak tokenu lub certyfikatu KSeF.");
    }

    /// <summary>
    /// Saves the NIP, token and key password; a licence for another NIP stops counting.
    /// </summary>
    public void SaveCredentials(string? nip, string? token, string? keyPassword)
    {
        var wasLicensed = isLicensed;
        _data.Nip = nip;
        _data.Token = token;
        _data.KeyPassword = keyPassword;
        _certificateLoaded = false;
        _storageService.Save(CredentialsFileName, _data);
        if (wasLicensed != isLicensed)
            LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Activates a licence key for the stored NIP; returns an error message, or null on success.
    /// </summary>
    public string? ActivateLicense(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(_data.Nip))
            return "Najpierw zapisz NIP.";
        if (!_licenseManager.TryValidate(licenseKey, out var nip, out var monthsValid))
            return "Nieprawidłowy kod licencji.";
        if (nip.ToString() != _data.Nip)
            return "Kod licencji dotyczy innego NIP.";
        if (_data.usedLicenses.Contains(licenseKey))
            return "Ten kod licencji został już wykorzystany.";

        var now = DateTime.Now;
        _data.License = new LicenseData(licenseKey, _data.Nip, now, now.AddMonths(monthsValid));
        _data.usedLicenses.Add(licenseKey);
        _storageService.Save(CredentialsFileName, _data);
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return null;
    }

    public void ClearLicense()
    {
        _data.License = null;
        _storageService.Save(CredentialsFileName, _data);
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }
}
