/*
 * Sends invoices to KSeF and checks their status for a NIP, and manages the tokens and
 * certificates used to authenticate. Every public invoice call first goes through
 * ResolveCredentials. It merges the AuthRequest with whatever the credentials service holds for
 * that NIP, saves any change and drops the service's cached session for that NIP, and only then is
 * KSeFService called. A certificate comes either from PEM files or from the certificate store by
 * thumbprint. Deleting a certificate also clears every NIP whose stored credentials use it.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using InvoiceRenderer.Models;
using KSeF.Client.Core.Exceptions;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Exceptions;
using KSeFLibrary.Core.Invoices.Models;
using KSeFLibrary.Services;
using Pridedor.Invoices;
using Microsoft.Extensions.Logging;

namespace KSeFLibrary;

public class KSeFLibrary
{
    /// <summary>
    /// Exposed publicly; inside the class it handles submissions, status lookups, cache
    /// invalidation and PDF generation.
    /// </summary>
    public readonly KSeFService _service;

    /// <summary>
    /// Per-NIP credential store that is read, replaced and cleared here as tokens and certificates
    /// change.
    /// </summary>
    private readonly CredentialsService<CredentialsData> _credentialsService;
    /// <summary>
    /// Current-user certificate store used for thumbprint-based credentials, imports and deletions.
    /// </summary>
    private readonly CertificateStoreService _certificateStore;
    private readonly ILogger<KSeFLibrary> _logger;

    public KSeFLibrary(
        CredentialsService<CredentialsData> credentialsService,
        KSeFService service,
        CertificateStoreService certificateStore,
        ILogger<KSeFLibrary> logger)
    {
        _credentialsService = credentialsService ?? throw new ArgumentNullException(nameof(credentialsService));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _certificateStore = certificateStore ?? throw new ArgumentNullException(nameof(certificateStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Token shortcut: wraps the token in an AuthRequest and puts the two reference numbers into an
    /// InvoiceSubmission with the session number first, the reverse of this method's parameter
    /// order.
    /// </summary>
    public Task<InvoiceResultStatus> InvoiceStatus(string nip, string token,
        string invoiceReferenceNumber, string sessionReferenceNumber)
        => InvoiceStatus(nip, AuthRequest.FromToken(token), new InvoiceSubmission(sessionReferenceNumber, invoiceReferenceNumber));

    /// <summary>
    /// Resolves and possibly refreshes the NIP's credentials, then asks the service for the status
    /// of an already submitted invoice, passing progress and cancellation through.
    /// </summary>
    public async Task<InvoiceResultStatus> InvoiceStatus(string nip, AuthRequest auth,
        InvoiceSubmission submission, IProgress<InvoiceSendProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var credentials = await ResolveCredentials(nip, auth);

        return await _service.GetInvoiceStatus(credentials, submission, progress, cancellationToken);
    }


    public Task<InvoiceResultStatus> InvoiceStatusFromNumber(string nip, string token, string invoiceNo,
        DateTimeOffset invoiceDate)
        => InvoiceStatusFromNumber(nip, AuthRequest.FromToken(token), invoiceNo, invoiceDate);

    /// <summary>
    /// Finds an invoice by its own number and date rather than by KSeF reference numbers. A rate
    /// limit maps to 429, no match to 404, invoice status code 200 to success, and anything else to
    /// a failure carrying the invoice's own status.
    /// </summary>
    public async Task<InvoiceResultStatus> InvoiceStatusFromNumber(string nip, AuthRequest auth, string invoiceNo,
        DateTimeOffset invoiceDate)
    {
        var credentials = await ResolveCredentials(nip, auth);

        InvoiceData data;

        try
        {
            data = await _service.ResolveInvoiceFromInvoiceNo(invoiceNo, invoiceDate, credentials);
        }
        catch (KsefRateLimitException e)
        {
            // A rate-limited lookup is reported with no exception, as HTTP 429, so callers do not
            // take it for an invoice that was never sent.
            _logger.LogWarning("Rate limit on number refresh reached, silently failing");
            return InvoiceResultStatus.Failure(429, e.Message);
        }

        if (data == null)
        {
            return InvoiceResultStatus.Failure(404, "Nie wysłano");
        }

        var invoice = data.invoice;
        // Only status code 200 counts as accepted; any other code is returned as a failure with
        // that status.
        if (invoice.Status.Code == 200)
        {
            return InvoiceResultStatus.Success(data.sessionReferenceNumber, invoice.KsefNumber, invoice.InvoiceHash,
                invoice.Status);
        }

        return InvoiceResultStatus.Failure(invoice.Status);
    }



    /// <summary>
    /// Credentials are resolved before the file is read, so a missing file is reported only after
    /// any credential change has already been saved.
    /// </summary>
    public async Task<InvoiceResultStatus> SendInvoice(string nip, AuthRequest auth, string pathToInvoiceXml,
        IProgress<InvoiceSendProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var credentials = await ResolveCredentials(nip, auth);

        return await SendInvoice(nip, credentials, LoadInvoiceContent(pathToInvoiceXml), progress, cancellationToken);
    }

    /// <summary>
    /// The model is serialized with Fa3XmlWriter before delegating, so a model that fails to build
    /// throws before any credentials are touched.
    /// </summary>
    public async Task<InvoiceResultStatus> SendInvoice(string nip, AuthRequest auth,
        Invoice invoice,
        IProgress<InvoiceSendProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        return await SendInvoice(nip, auth, Fa3XmlWriter.ToXmlBytes(invoice), progress, cancellationToken);
    }

    public async Task<InvoiceResultStatus> SendInvoice(string nip, AuthRequest auth, byte[] invoiceContent,
        IProgress<InvoiceSendProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var credentials = await ResolveCredentials(nip, auth);

        return await SendInvoice(nip, credentials, invoiceContent, progress, cancellationToken);
    }

    /// <summary>
    /// Shared tail of the send overloads; by the time it runs, the credentials have already been
    /// resolved and validated.
    /// </summary>
    private async Task<InvoiceResultStatus> SendInvoice(string nip, CredentialsData credentials, byte[] invoiceContent,
        IProgress<InvoiceSendProgress>? progress, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Retrived: {Nip}, {AuthMethod}", nip, credentials.authMethod);

        return await _service.SendInvoice(credentials, invoiceContent, progress, cancellationToken);
    }

    /// <summary>
    /// Loads any stored credentials for the NIP and lets the method-specific resolver decide
    /// whether the request brings new ones, returning null to keep the stored ones. When nothing is
    /// stored, both resolvers either return new credentials or throw, so stored is never null when
    /// Validate is reached.
    /// </summary>
    private async Task<CredentialsData> ResolveCredentials(string nip, AuthRequest auth)
    {
        CredentialsData? stored = null;
        if (_credentialsService.HasCredentials(nip))
        {
            _credentialsService.GetCredentials(nip, out stored);
        }

        var replacement = auth.Method == AuthMethod.Certificate
            ? ResolveCertificateCredentials(nip, auth, stored)
            : ResolveTokenCredentials(nip, auth, stored);

        if (replacement != null)
        {
            _credentialsService.UpdateCredentials(nip, replacement);
            // Invalidation runs only when earlier credentials existed; a first save for a NIP has
            // no cached session to drop.
            if (stored != null)
            {
                // A new certificate or token has the same NIP, so the cached KSeF
                // session crypto context would otherwise keep using the old one.
                await _service.InvalidateCache(nip);
            }
            stored = replacement;
        }

        // Runs on both reused and newly built credentials, so whatever Validate rejects fails here
        // before any KSeF call.
        stored.Validate();
        return stored;
    }

    /// <summary>
    /// Returns null to keep the stored credentials. Stored token A with request token A or a blank
    /// token gives null. Stored token A with request B gives new token credentials. Stored
    /// certificate with request token B switches to the token.
    /// </summary>
    private CredentialsData? ResolveTokenCredentials(string nip, AuthRequest auth, CredentialsData? stored)
    {
        // With nothing stored, a blank request still becomes token credentials with an empty
        // token; whether that passes is decided by Validate.
        if (stored == null) return CredentialsData.FromToken(nip, auth.Token ?? string.Empty);

        var switchedToToken = stored.authMethod != AuthMethod.Token && !string.IsNullOrWhiteSpace(auth.Token);
        // A blank token in the request keeps the stored token or certificate, so callers may omit
        // the token once it has been saved.
        var tokenChanged = !string.IsNullOrWhiteSpace(auth.Token) && stored.Token != auth.Token;
        if (!switchedToToken && !tokenChanged) return null;

        _logger.LogInformation("KSeF token for NIP {Nip} changed, refreshing credentials", nip);
        return CredentialsData.FromToken(nip, auth.Token ?? string.Empty);
    }

    /// <summary>
    /// A thumbprint in the request takes precedence over certificate and key paths, and with
    /// neither a MissingCredentialsException is thrown. Null is returned when the stored
    /// certificate already has the requested thumbprint.
    /// </summary>
    private CredentialsData? ResolveCertificateCredentials(string nip, AuthRequest auth, CredentialsData? stored)
    {
        if (!string.IsNullOrWhiteSpace(auth.CertificateThumbprint))
        {
            return ResolveStoreCertificateCredentials(nip, auth.CertificateThumbprint, stored);
        }

        if (string.IsNullOrWhiteSpace(auth.CertificatePath) || string.IsNullOrWhiteSpace(auth.KeyPath))
        {
            throw new MissingCredentialsException("Brak certyfikatu KSeF.");
        }

        // Only the certificate PEM is read for this comparison, so an unchanged certificate skips
        // loading the private key and checking its password.
        if (stored?.Certificate != null &&
            stored.Certificate.Thumbprint == ReadCertificateThumbprint(auth.CertificatePath))
        {
            return null;
        }

        _logger.LogInformation("KSeF certificate for NIP {Nip} changed, refreshing credentials", nip);
        return new CredentialsData
        {
            Nip = nip,
            Certificate = LoadCertificateFiles(auth.CertificatePath, auth.KeyPath, auth.KeyPassword)
        };
    }

    /// <summary>
    /// The request thumbprint is normalized before comparing, so lowercase or separated input
    /// matches the uppercase stored thumbprint. On a mismatch the certificate is loaded from the
    /// store, which throws when it is absent or has no private key.
    /// </summary>
    private CredentialsData? ResolveStoreCertificateCredentials(string nip, string thumbprint, CredentialsData? stored)
    {
        if (stored?.Certificate != null &&
            stored.Certificate.Thumbprint == CertificateStoreService.NormalizeThumbprint(thumbprint))
        {
            return null;
        }

        _logger.LogInformation("KSeF certificate for NIP {Nip} changed, loading {Thumbprint} from certificate store", nip, thumbprint);
        return new CredentialsData
        {
            Nip = nip,
            Certificate = _certificateStore.Load(thumbprint)
        };
    }

    /// <summary>
    /// Cryptographic and invalid-operation failures are logged and rethrown as
    /// KSeFAuthenticationException; other exception types propagate unchanged.
    /// </summary>
    private X509Certificate2 LoadCertificateFiles(string certificatePath, string keyPath, string? keyPassword)
    {
        try
        {
            return CredentialsData.LoadCertificateFiles(certificatePath, keyPath, keyPassword ?? string.Empty);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Cannot load KSeF certificate {Path}", certificatePath);
            throw new KSeFAuthenticationException("Nie udało się wczytać certyfikatu KSeF. Sprawdź klucz prywatny i hasło do klucza.");
        }
    }

    /// <summary>
    /// Unlike loading from a request, importing requires a non-blank key password.
    /// </summary>
    public CertificateInfo ImportCertificate(string certificatePath, string keyPath, string? keyPassword)
    {
        if (string.IsNullOrWhiteSpace(certificatePath) || string.IsNullOrWhiteSpace(keyPath) || string.IsNullOrWhiteSpace(keyPassword))
        {
            throw new MissingCredentialsException("Brak certyfikatu lub hasła.");
        }

        using var certificate = LoadCertificateFiles(certificatePath, keyPath, keyPassword);
        var thumbprint = _certificateStore.Import(certificate);
        _logger.LogInformation("KSeF certificate {Thumbprint} saved to certificate store", thumbprint);
        // The info is read from the certificate before the using declaration disposes it, and it
        // carries the thumbprint returned by the store.
        return CertificateInfo.FromCertificate(certificate) with { Thumbprint = thumbprint };
    }

    /// <summary>
    /// The thumbprint is normalized first, for example "ab:cd" becomes "ABCD"; input with no hex
    /// digits is rejected.
    /// </summary>
    public async Task<bool> DeleteCertificate(string thumbprint)
    {
        var normalized = CertificateStoreService.NormalizeThumbprint(thumbprint ?? string.Empty);
        if (normalized.Length == 0)
        {
            throw new ArgumentException("Brak odcisku certyfikatu KSeF.");
        }

        // Credentials that use the certificate are cleared even when the store held no such
        // certificate, so the return value reports only the store removal.
        var deleted = _certificateStore.Delete(normalized);

        // The certificate is part of the credentials, so NIPs that used it cannot keep
        // working and their cached KSeF sessions refer to a key that no longer exists.
        foreach (var nip in _credentialsService.FindNips(c => c.Certificate?.Thumbprint == normalized))
        {
            _credentialsService.ClearCredentials(nip);
            await _service.InvalidateCache(nip);
        }

        _logger.LogInformation(deleted
            ? "KSeF certificate {Thumbprint} deleted from certificate store"
            : "KSeF certificate {Thumbprint} not found in certificate store", normalized);
        return deleted;
    }

    /// <summary>
    /// Reads only the public certificate from the PEM file to get its thumbprint. A missing file
    /// throws FileNotFoundException, and a PEM that cannot be parsed becomes
    /// KSeFAuthenticationException.
    /// </summary>
    private static string ReadCertificateThumbprint(string certificatePath)
    {
        if (!File.Exists(certificatePath))
        {
            throw new FileNotFoundException("Nie znaleziono pliku certyfikatu KSeF.", certificatePath);
        }

        try
        {
            using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath).AsSpan());
            return certificate.Thumbprint;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new KSeFAuthenticationException("Plik certyfikatu KSeF jest nieprawidłowy.");
        }
    }

    /// <summary>
    /// Replaces only the token on existing credentials and keeps the rest, such as a certificate.
    /// When the credentials service throws MissingCredentialsException, new token credentials are
    /// created instead.
    /// </summary>
    public void UpdateCredentials(string nip, string token)
    {
        try
        {
            _credentialsService.GetCredentials(nip, out var existing);
            existing!.Token = token;
            _credentialsService.UpdateCredentials(nip, existing);
        }
        catch (MissingCredentialsException)
        {
            _credentialsService.UpdateCredentials(nip, CredentialsData.FromToken(nip, token));
        }
    }

    /// <summary>
    /// Same pattern for a certificate: the encrypted PEM key is decrypted with keyPassword and
    /// attached to the existing credentials, or new certificate credentials are created when none
    /// exist.
    /// </summary>
    public void UpdateCredentials(string nip, string certPath, string keyPath, string? keyPassword)
    {
        try
        {
            _credentialsService.GetCredentials(nip, out var existing);
            existing!.Certificate = X509Certificate2.CreateFromEncryptedPemFile(certPath, keyPassword.AsSpan(), keyPath);
            _credentialsService.UpdateCredentials(nip, existing);
        }
        catch (MissingCredentialsException)
        {
            _credentialsService.UpdateCredentials(nip, 
                CredentialsData.FromCertificateFiles(nip, certPath, keyPath, keyPassword));
        }
    }

    public void ClearCredentials(string nip)
    {
        _credentialsService.ClearCredentials(nip);
    }

    /// <summary>
    /// The optional KSeF number and QR code are passed through unchanged.
    /// </summary>
    public async Task GeneratePdf(string inputPath, string outputPath, string? ksefNumber = null, string? qrCode = null)
    {
        await _service.InvoiceOperations.GeneratePdf(inputPath, outputPath, ksefNumber, qrCode);
    }

    /// <summary>
    /// The file is decoded as UTF-8 text and encoded again, so the returned bytes are UTF-8 without
    /// a byte order mark.
    /// </summary>
    private byte[] LoadInvoiceContent(string pathToInvoiceXml)
    {
        if (!File.Exists(pathToInvoiceXml))
        {
            _logger.LogError("Invoice file {Path} doesn't exist.", pathToInvoiceXml);
            throw new FileNotFoundException("Plik XML faktury nie istnieje.", pathToInvoiceXml);
        }

        var invoiceContent = File.ReadAllText(pathToInvoiceXml, Encoding.UTF8);

        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(invoiceContent));
        return stream.ToArray();
    }
}
