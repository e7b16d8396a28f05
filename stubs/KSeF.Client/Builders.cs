// Stand-in for the KSeF.Client library and the KSeF server: the request builders, the sign-in
// request serializer and the XML signature the program's call sites use.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;

namespace KSeF.Client.Api.Builders.Auth
{
    public class AuthKsefTokenRequestBuilder
    {
        readonly AuthKsefTokenRequest _request = new();
        public static AuthKsefTokenRequestBuilder Create() => new();
        public AuthKsefTokenRequestBuilder WithChallenge(string challenge) { _request.Challenge = challenge; return this; }
        public AuthKsefTokenRequestBuilder WithContext(AuthenticationTokenContextIdentifierType type, string value)
        { _request.ContextType = type; _request.ContextValue = value; return this; }
        public AuthKsefTokenRequestBuilder WithEncryptedToken(string encryptedToken) { _request.EncryptedToken = encryptedToken; return this; }
        public AuthKsefTokenRequest Build() => _request;
    }

    public class AuthTokenRequestBuilder
    {
        readonly AuthTokenRequest _request = new();
        public static AuthTokenRequestBuilder Create() => new();
        public AuthTokenRequestBuilder WithChallenge(string challenge) { _request.Challenge = challenge; return this; }
        public AuthTokenRequestBuilder WithContext(AuthenticationTokenContextIdentifierType type, string value)
        { _request.ContextType = type; _request.ContextValue = value; return this; }
        public AuthTokenRequestBuilder WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum type) { _request.SubjectIdentifierType = type; return this; }
        public AuthTokenRequest Build() => _request;
    }

    public static class AuthenticationTokenRequestSerializer
    {
        /// <summary>Plain XML the stand-in server reads back after the signature is checked.</summary>
        public static string SerializeToXmlString(AuthTokenRequest request) =>
            new XElement("AuthTokenRequest",
                new XElement("Challenge", request.Challenge),
                new XElement("ContextIdentifier", new XElement(request.ContextType.ToString(), request.ContextValue)),
                new XElement("SubjectIdentifierType", request.SubjectIdentifierType.ToString())
            ).ToString(SaveOptions.DisableFormatting);
    }
}

namespace KSeF.Client.Api.Builders.Online
{
    public class OpenOnlineSessionRequestBuilder
    {
        readonly OpenOnlineSessionRequest _request = new();
        public static OpenOnlineSessionRequestBuilder Create() => new();
        public OpenOnlineSessionRequestBuilder WithFormCode(string systemCode, string schemaVersion, string value)
        { _request.SystemCode = systemCode; _request.SchemaVersion = schemaVersion; _request.Value = value; return this; }
        public OpenOnlineSessionRequestBuilder WithEncryption(string encryptedSymmetricKey, string initializationVector)
        { _request.EncryptedSymmetricKey = encryptedSymmetricKey; _request.InitializationVector = initializationVector; return this; }
        public OpenOnlineSessionRequest Build() => _request;
    }

    public class SendInvoiceOnlineSessionRequestBuilder
    {
        readonly SendInvoiceRequest _request = new();
        public static SendInvoiceOnlineSessionRequestBuilder Create() => new();
        public SendInvoiceOnlineSessionRequestBuilder WithInvoiceHash(string hash, long size)
        { _request.InvoiceHash = hash; _request.InvoiceSize = size; return this; }
        public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentHash(string hash, long size)
        { _request.EncryptedInvoiceHash = hash; _request.EncryptedInvoiceSize = size; return this; }
        public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentContent(string base64Content)
        { _request.EncryptedInvoiceContent = base64Content; return this; }
        public SendInvoiceRequest Build() => _request;
    }
}

namespace KSeF.Client.Api.Services
{
    public static class SignatureService
    {
        /// <summary>
        /// Enveloped XML signature over the whole document (SHA-256, exclusive C14N) with the
        /// certificate embedded; RSA and ECDSA keys are supported.
        /// </summary>
        public static string Sign(string xml, X509Certificate2 certificate)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            AsymmetricAlgorithm key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey()
                ?? throw new InvalidOperationException("The certificate has no RSA or ECDSA private key.");
            // The signature built here holds only SignedInfo, the signature value and the
            // certificate in KeyInfo. No XAdES qualifying properties are added, so the output is
            // plain enveloped XMLDSig rather than a XAdES signature.
            var signed = new SignedXml(doc) { SigningKey = key };
            signed.SignedInfo!.SignatureMethod = key is RSA ? SignedXml.XmlDsigRSASHA256Url : EcdsaSha256Description.Register();
            var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signed.ComputeSignature();
            doc.DocumentElement!.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc.OuterXml;
        }
    }

    /// <summary>ECDSA-SHA256 for SignedXml (signature value is r||s, as ECDsa produces it).</summary>
    public sealed class EcdsaSha256Description : SignatureDescription
    {
        const string Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        static readonly Lazy<string> Registered = new(() => { CryptoConfig.AddAlgorithm(typeof(EcdsaSha256Description), Url); return Url; });
        internal static string Register() => Registered.Value;

        public EcdsaSha256Description() { KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName; DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName; }
        public override HashAlgorithm CreateDigest() => SHA256.Create();
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) => new Signer((ECDsa)key);
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Verifier((ECDsa)key);

        sealed class Signer(ECDsa key) : AsymmetricSignatureFormatter
        {
            public override void SetKey(AsymmetricAlgorithm key) { }
            public override void SetHashAlgorithm(string strName) { }
            public override byte[] CreateSignature(byte[] rgbHash) => key.SignHash(rgbHash);
        }

        sealed class Verifier(ECDsa key) : AsymmetricSignatureDeformatter
        {
            public override void SetKey(AsymmetricAlgorithm key) { }
            public override void SetHashAlgorithm(string strName) { }
            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => key.VerifyHash(rgbHash, rgbSignature);
        }
    }
}
