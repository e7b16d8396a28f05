// Stand-in for the KSeF.Client library and the KSeF server: the client and cryptography
// interfaces, the cryptography service and the dependency-injection extensions.
using System.Security.Cryptography;
using KSeF.Client.Api.Services.Internal;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace KSeF.Client.Core.Interfaces.Clients
{
    public interface IKSeFClient
    {
        Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default);
        Task<SignatureResponse> SubmitKsefTokenAuthRequestAsync(AuthKsefTokenRequest request, CancellationToken cancellationToken = default);
        /// <summary>The stand-in never checks a certificate chain; <paramref name="strict"/> is not interpreted.</summary>
        Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, bool verifyCertificateChain = false, bool strict = false, CancellationToken cancellationToken = default);
        Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default);
        Task<AuthTokensResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default);
        Task<RefreshTokenResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
        Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default);
        Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<SessionStatusResponse> GetSessionStatusAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<SessionsListResponse> GetSessionsAsync(SessionType type, string accessToken, int pageSize, string? continuationToken, SessionsFilter filter, CancellationToken cancellationToken = default);
        Task<SessionInvoicesResponse> GetSessionInvoicesAsync(string sessionReferenceNumber, string accessToken, int pageSize, string? continuationToken, CancellationToken cancellationToken = default);
        Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<string> GetUpoAsync(Uri uri, CancellationToken cancellationToken = default);
        Task<string> GetSessionInvoiceUpoByKsefNumberAsync(string sessionReferenceNumber, string ksefNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int pageOffset, int pageSize, SortOrder sortOrder, CancellationToken cancellationToken = default);
    }
}

namespace KSeF.Client.Core.Interfaces.Services
{
    public interface ICryptographyService
    {
        Task WarmupAsync(CancellationToken cancellationToken = default);
        EncryptionData GetEncryptionData();
        byte[] EncryptKsefTokenWithRSAUsingPublicKey(byte[] content);
        byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv);
        FileMetadata GetMetaData(byte[] content);
    }

    /// <summary>Supplies the server's public key to the cryptography service.</summary>
    public interface ICertificateFetcher;
}

namespace KSeF.Client.Api.Services.Internal
{
    /// <summary>Reads the stand-in server's public key from its state folder.</summary>
    public class DefaultCertificateFetcher : ICertificateFetcher
    {
        internal byte[] PublicKey { get; } = StandInServer.KeyFor(StandInServer.StateDir()).ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Client side of the cryptography: it holds only the server's public key. RSA-OAEP-SHA256 for
    /// the KSeF token and the session key, AES-256-CBC (PKCS7) for invoices, SHA-256 for metadata.
    /// </summary>
    internal sealed class CryptographyService(ICertificateFetcher fetcher) : ICryptographyService
    {
        readonly Lazy<RSA> _publicKey = new(() =>
        {
            var rsa = RSA.Create();
            // The fetcher interface in this stub has no members, so the key is reached through a
            // cast to DefaultCertificateFetcher. Registering any other ICertificateFetcher makes
            // the first use of the key, in WarmupAsync or in any encryption, throw
            // InvalidCastException.
            rsa.ImportSubjectPublicKeyInfo(((DefaultCertificateFetcher)fetcher).PublicKey, out _);
            return rsa;
        });

        public Task WarmupAsync(CancellationToken cancellationToken = default) { _ = _publicKey.Value; return Task.CompletedTask; }

        public EncryptionData GetEncryptionData()
        {
            byte[] key = RandomNumberGenerator.GetBytes(32), iv = RandomNumberGenerator.GetBytes(16);
            return new EncryptionData
            {
                CipherKey = key,
                CipherIv = iv,
                EncryptionInfo = new EncryptionInfo
                {
                    EncryptedSymmetricKey = Convert.ToBase64String(EncryptKsefTokenWithRSAUsingPublicKey(key)),
                    InitializationVector = Convert.ToBase64String(iv)
                }
            };
        }

        public byte[] EncryptKsefTokenWithRSAUsingPublicKey(byte[] content) => _publicKey.Value.Encrypt(content, RSAEncryptionPadding.OaepSHA256);

        public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.EncryptCbc(content, iv);
        }

        public FileMetadata GetMetaData(byte[] content) =>
            new() { HashSHA = Convert.ToBase64String(SHA256.HashData(content)), FileSize = content.LongLength };
    }
}

namespace KSeF.Client.DI
{
    /// <summary>Warmup only loads a key from the state folder, so every mode behaves alike.</summary>
    public enum CryptographyServiceWarmupMode { Blocking, EagerParallel }

    /// <summary>The base URL is kept for the callers; the stand-in makes no network call.</summary>
    public class KSeFClientOptions
    {
        public string BaseUrl { get; set; } = "";
    }

    public static class KSeFClientServiceCollectionExtensions
    {
        public static IServiceCollection AddKSeFClient(this IServiceCollection services, Action<KSeFClientOptions> configure)
        {
            // The options object is configured and then dropped. The configured BaseUrl never
            // reaches the registered client, unlike the library, where it sets the server the HTTP
            // client talks to.
            configure(new KSeFClientOptions());
            return services.AddSingleton<IKSeFClient, StandInServer>();
        }

        public static IServiceCollection AddCryptographyClient(this IServiceCollection services, CryptographyServiceWarmupMode mode)
        {
            services.TryAddSingleton<ICertificateFetcher, DefaultCertificateFetcher>();
            return services.AddSingleton<ICryptographyService, CryptographyService>();
        }
    }
}
