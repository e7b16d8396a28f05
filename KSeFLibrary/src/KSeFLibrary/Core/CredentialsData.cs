/*
 * Holds a NIP with either a KSeF token or an X.509 certificate. It can be serialised to JSON
 * because the certificate object is ignored and exposed instead as Base64 PFX text in
 * CertificateRawData. The authentication method is not stored; it is worked out from whether a
 * certificate is present.
 */
using KSeFLibrary.Core.Exceptions;
using KSeFLibrary.Core.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace KSeFLibrary.Core;

public class CredentialsData : ICredentialsData
{
    public required string Nip { get; init; }

    public string? Token { get; set; }

    [JsonIgnore]
    public X509Certificate2? Certificate { get; set; }
    /// <summary>
    /// Because this depends only on Certificate, credentials that have both a token and a
    /// certificate still report Certificate.
    /// </summary>
    [JsonIgnore]
    public AuthMethod authMethod => (Certificate == null) ? AuthMethod.Token : AuthMethod.Certificate;
    /// <summary>
    /// The getter exports a PFX under the same password string that the setter uses to load it, so
    /// a value written by the getter can be read back by the setter.
    /// </summary>
    public string? CertificateRawData
    {
        get
        {
            if (Certificate == null) return null;
            byte[] rawBytes = Certificate.Export(X509ContentType.Pfx, "TempPassword");
            return Convert.ToBase64String(rawBytes);
        }
        set
        {
            // Null or empty text clears the certificate, which also switches authMethod back to
            // Token.
            if (string.IsNullOrEmpty(value))
            {
                Certificate = null;
                return;
            }
            byte[] rawBytes = Convert.FromBase64String(value);
            // EphemeralKeySet keeps the loaded private key in memory instead of persisting it to a
            // key store.
            Certificate = X509CertificateLoader.LoadPkcs12(rawBytes, "TempPassword", X509KeyStorageFlags.EphemeralKeySet);
        }
    }

    public static CredentialsData FromToken(string nip, string token)
    {
        return new CredentialsData { Nip = nip, Token = token };
    }

    public static CredentialsData FromCertificateFiles(string nip, string certificatePath, string keyPath, string keyPassword)
    {
        return new CredentialsData { Nip = nip, Certificate = LoadCertificateFiles(certificatePath, keyPath, keyPassword) };
    }

    /// <summary>
    /// Both PEM files must exist and the password must be non-empty, because the key file is read
    /// as an encrypted PEM.
    /// </summary>
    public static X509Certificate2 LoadCertificateFiles(string certificatePath, string keyPath, string keyPassword)
    {
        if (!File.Exists(certificatePath) || !File.Exists(keyPath))
            throw new FileNotFoundException("Nie znaleziono plików certyfikatu (.crt) lub klucza (.key).");

        if (string.IsNullOrEmpty(keyPassword))
        {
            throw new InvalidOperationException("Brak hasła do certyfikatu");
        }

        return X509Certificate2.CreateFromEncryptedPemFile(certificatePath, keyPassword, keyPath);
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Nip))
        {
            throw new MissingCredentialsException("Brak nipu.");
        }
        // Only one credential is required: a certificate alone passes even if Token is blank.
        if (Certificate == null && string.IsNullOrWhiteSpace(Token))
        {
            throw new MissingCredentialsException("Brak tokenu lub certyfikatu KSeF.");
        }
    }
}
