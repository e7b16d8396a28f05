/*
 * Reduces an X.509 certificate to its thumbprint, subject simple name and NotAfter expiry time.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace KSeFLibrary.Core;

public record CertificateInfo(
    string Thumbprint,
    string IssuedTo,
    DateTime ValidTo)
{

    public static CertificateInfo FromCertificate(X509Certificate2 certificate)
        => new CertificateInfo(certificate.Thumbprint, certificate.GetNameInfo(X509NameType.SimpleName, false), certificate.NotAfter);

}
