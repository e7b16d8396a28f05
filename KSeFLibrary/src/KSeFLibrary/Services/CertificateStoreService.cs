using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KSeFLibrary.Core.Exceptions;

namespace KSeFLibrary.Services;

/// <summary>
/// Stores the KSeF authentication certificate (with its private key) in the Windows
/// certificate store instead of keeping cert.pem/key.pem in plain text on disk.
/// </summary>
public class CertificateStoreService
{
    private readonly string _storeName;

    /// <summary>
    /// The store is opened under CurrentUser, so each Windows user sees only their own
    /// certificates.
    /// </summary>
    public CertificateStoreService(string storeName = "ksef")
        => _storeName = storeName;

    /// <summary>
    /// Copies the certificate and its private key into the certificate store,
    /// re-importing it with a randomly generated key so the certificate never
    /// has to be written to disk in an exportable, password-protected form.
    /// Returns the SHA-1 thumbprint (40 hex characters) used to look the
    /// certificate up later. Copying an already stored certificate is a no-op.
    /// </summary>
    public string Import(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new ArgumentException("Certyfikat KSeF nie zawiera klucza prywatnego.");
        }

        using var store = new X509Store(_storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        // Only an existing copy that has a private key counts as already stored; a copy without a
        // key leads to a fresh import.
        using var existing = FindWithPrivateKey(store, certificate.Thumbprint);
        if (existing != null)
        {
            return certificate.Thumbprint;
        }

        // The random password protects the PFX only briefly, as it passes from export back into
        // import; it is never stored or returned.
        var pfxPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var pfxBytes = certificate.Export(X509ContentType.Pfx, pfxPassword);
        try
        {
            using var imported = X509CertificateLoader.LoadPkcs12(
                pfxBytes,
                pfxPassword,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            store.Add(imported);
        }
        finally
        {
            // The PFX bytes hold the private key, so they are zeroed even when the import throws.
            CryptographicOperations.ZeroMemory(pfxBytes);
        }

        return certificate.Thumbprint;
    }

    /// <summary>
    /// Loads the certificate stored under the given thumbprint together with its
    /// private key from the certificate store.
    /// </summary>
    public X509Certificate2 Load(string thumbprint)
    {
        using var store = new X509Store(_storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        // Returns null-free or throws; callers own and must dispose the returned certificate.
        return FindWithPrivateKey(store, thumbprint)
               ?? throw new MissingCredentialsException(
                   "Nie znaleziono certyfikatu KSeF w magazynie certyfikatów Windows.");
    }

    /// <summary>
    /// Removes the certificate with the given thumbprint from the store together
    /// with its private key. Returns <c>true</c> when a certificate was removed and
    /// <c>false</c> when nothing matched.
    /// </summary>
    public bool Delete(string thumbprint)
    {
        var normalized = NormalizeThumbprint(thumbprint);
        if (normalized.Length == 0)
        {
            return false;
        }

        using var store = new X509Store(_storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, false);
        foreach (var certificate in matches)
        {
            // The key is deleted before the certificate is removed. Removing it from the store
            // alone would leave the persisted key container behind.
            DeletePrivateKey(certificate);
            store.Remove(certificate);
            certificate.Dispose();
        }

        return matches.Count > 0;
    }

    private static void DeletePrivateKey(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            return;
        }

        using var privateKey = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey()
                               ?? certificate.GetECDsaPrivateKey();
        switch (privateKey)
        {
            case RSACng cng:
                cng.Key.Delete();
                break;
            case ECDsaCng cng:
                cng.Key.Delete();
                break;
            case RSACryptoServiceProvider csp:
                // Turning persistence off before Clear makes the CSP delete the key container
                // instead of keeping it.
                csp.PersistKeyInCsp = false;
                csp.Clear();
                break;
        }
    }

    /// <summary>
    /// Keeps ASCII hex digits only, in upper case, so "ab:cd 12" becomes "ABCD12". An input with no
    /// hex digits gives an empty string.
    /// </summary>
    public static string NormalizeThumbprint(string thumbprint)
        => new string(thumbprint.Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();

    private static X509Certificate2? FindWithPrivateKey(X509Store store, string thumbprint)
    {
        var normalized = NormalizeThumbprint(thumbprint);
        if (normalized.Length == 0)
        {
            return null;
        }

        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, false);
        X509Certificate2? withKey = null;
        // Returns the first match that has a private key and disposes every other match, so only
        // the returned object needs disposing.
        foreach (var match in matches)
        {
            if (withKey == null && match.HasPrivateKey)
            {
                withKey = match;
            }
            else
            {
                match.Dispose();
            }
        }

        return withKey;
    }
}
