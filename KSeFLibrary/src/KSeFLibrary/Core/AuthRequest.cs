/*
 * Describes how a caller wants to authenticate: with a text token, with certificate and key files
 * plus a key password, or with only a certificate thumbprint. Each factory sets Method along with
 * its own fields and leaves the others null.
 */
using KSeF.Client.Core.Models.Authorization;
namespace KSeFLibrary.Core;

public class AuthRequest
{
    /// <summary>
    /// An instance built directly, without a factory, defaults to token authentication.
    /// </summary>
    public AuthMethod Method { get; init; } = AuthMethod.Token;

    //Token (format tekstowy)
    public string? Token { get; init; }

    //Certificate
    public string? CertificatePath { get; init; }
    public string? KeyPath { get; init; }
    public string? KeyPassword { get; init; }

    //opcjonalnie, dla certificate mozna pobrac z lokalnego CertificateStore
    public string? CertificateThumbprint { get; init; }

    public static AuthRequest FromToken(string token) => new() { Method = AuthMethod.Token, Token = token };

    public static AuthRequest FromCertificate(string certificatePath, string keyPath, string keyPassword) => new()
    {
        Method = AuthMethod.Certificate,
        CertificatePath = certificatePath,
        KeyPath = keyPath,
        KeyPassword = keyPassword
    };

    /// <summary>
    /// This shares Method with FromCertificate but sets no file paths, so code reading the request
    /// must check which fields are non-null to tell the two certificate forms apart.
    /// </summary>
    public static AuthRequest FromCertificateThumbprint(string thumbprint) => new()
    {
        Method = AuthMethod.Certificate,
        CertificateThumbprint = thumbprint
    };
}
