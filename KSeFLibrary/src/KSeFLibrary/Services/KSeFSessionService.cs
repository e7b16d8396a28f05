/*
 * Caches one open online KSeF session per NIP and opens a new one when none is cached or the
 * cached one is no longer valid. Get first checks the inherited _items dictionary without locking,
 * then checks again under the inherited _lock. Opening a session needs an access token from
 * KSeFTokenService and fresh encryption data from the cryptography service. The new session is
 * stored together with that encryption data and then persisted.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using KSeF.Client.Api.Builders.Certificates;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Certificates;
using KSeF.Client.Core.Models.Permissions;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Interfaces;

namespace KSeFLibrary.Services
{
    public class KSeFSessionService : KSeFDataFetchBase<KSeFSession, KSeFSession>
    {
        readonly ICryptographyService _cryptographyService;
        readonly KSeFTokenService _tokenService;


        public KSeFSessionService(IKSeFClient kSeFClient, KSeFTokenService tokenService, IStorageService storageService, ICryptographyService cryptographyService) : base(kSeFClient, storageService)
        {
            _cryptographyService = cryptographyService ?? throw new ArgumentNullException(nameof(cryptographyService));
            _tokenService = tokenService ?? throw new ArgumentNullException(nameof(tokenService));
        }

        protected override string CacheFile => "ksefSessions.sessions";

        public override async Task<KSeFSession> Get(CredentialsData credentials)
        {
            await EnsureInitialized().ConfigureAwait(false);

            if (TryGetValidItem(credentials.Nip, out var cachedSession))
                return cachedSession;

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The check is repeated under the lock because another caller may have opened a
                // session while this one was waiting.
                if (TryGetValidItem(credentials.Nip, out var lockedSession))
                    return lockedSession;

                await OpenSession(credentials);

                // A session that is already invalid right after opening ends in the exception
                // below rather than in a retry.
                if (TryGetValidItem(credentials.Nip, out var newSession))
                    return newSession;

                throw new InvalidOperationException("Cannot get a valid session.");
            }
            finally
            {
                _lock.Release();
            }
        }

        async Task OpenSession(CredentialsData credentials)
        {
            await _cryptographyService.WarmupAsync();
            var encryptionData = _cryptographyService.GetEncryptionData();

            // Sessions are opened for the FA3 form; SystemCodeHelper derives the system code,
            // schema version and value from that one code.
            var code = KSeF.Client.Core.Models.Invoices.SystemCode.FA3;
            var openOnlineSessionRequest = OpenOnlineSessionRequestBuilder
                .Create()
                .WithFormCode(
                    KSeF.Client.Core.Models.Invoices.SystemCodeHelper.GetSystemCode(code),
                    KSeF.Client.Core.Models.Invoices.SystemCodeHelper.GetSchemaVersion(code),
                    KSeF.Client.Core.Models.Invoices.SystemCodeHelper.GetValue(code)
                )
                .WithEncryption(
                      encryptionData.EncryptionInfo.EncryptedSymmetricKey,
                      encryptionData.EncryptionInfo.InitializationVector)
                .Build();

            var accessToken = await _tokenService.Get(credentials);
            var openOnlineSessionResponse = await KSeFClient.OpenOnlineSessionAsync(openOnlineSessionRequest, accessToken);

            // Storing encryptionData with the response keeps the encrypted symmetric key and IV
            // sent in the request together with their session. Any existing entry for the NIP is
            // replaced.
            _items[credentials.Nip] = new KSeFSession(openOnlineSessionResponse, encryptionData);
            Persist();
        }

        protected bool TryGetValidItem(string nip, out KSeFSession session)
        {
            // When the method returns false, the out value is an empty KSeFSession rather than
            // null.
            session = new KSeFSession();
            if (_items.TryGetValue(nip, out var s) && s.IsValid())
            {
                session = s;
                return true;
            }

            return false;
        }
    }
}
