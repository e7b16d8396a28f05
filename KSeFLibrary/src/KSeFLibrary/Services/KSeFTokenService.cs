/*
 * Answers a KSeF authentication challenge for the inherited KSeFAuthService flow. GetSignature
 * chooses the path from the credentials. Without a certificate, it encrypts the token and
 * challenge timestamp with the KSeF public key and submits them. With a certificate, it serialises
 * an authentication token request to XML, signs it and submits it as XAdES. Both paths put the NIP
 * in the request context and return the client's SignatureResponse.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using KSeF.Client.Api.Builders.Auth;
using KSeF.Client.Api.Builders.Certificates;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Certificates;
using KSeF.Client.Core.Models.Online;
using KSeF.Client.Core.Models.Permissions;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Interfaces;

namespace KSeFLibrary.Services
{
    public sealed class KSeFTokenService : KSeFAuthService
    {
        readonly ICryptographyService _cryptographyService;

        public KSeFTokenService(IKSeFClient kSeFClient, ICryptographyService cryptographyService, IStorageService storageService) : base(kSeFClient, storageService) => _cryptographyService = cryptographyService ?? throw new ArgumentNullException(nameof(cryptographyService));

        #region INTERNAL

        /// <summary>
        /// authMethod returns only Token or Certificate, so the default arm is not reached with
        /// credentials from CredentialsData.
        /// </summary>
        protected override Task<SignatureResponse> GetSignature(AuthenticationChallengeResponse challengeResponse, CredentialsData credentials) =>
              credentials.authMethod switch
              {
                  AuthMethod.Token => GetTokenSignature(challengeResponse, credentials),
                  AuthMethod.Certificate => GetCertificateSignature(challengeResponse, credentials),
                  _ => throw new InvalidOperationException("Unsupported authentication method.")
              };

        async Task<SignatureResponse> GetTokenSignature(AuthenticationChallengeResponse challengeResponse, CredentialsData credentials)
        {
            // This is awaited first so the cryptography service is ready before the encryption
            // step below.
            await _cryptographyService.WarmupAsync().ConfigureAwait(false);

            // The challenge timestamp ties the token to this challenge: for example, token abc
            // with TimestampMs 12345 gives the plaintext abc|12345.
            string tokenWithTimestamp = $"{credentials.Token}|{challengeResponse.TimestampMs}";

            byte[] tokenBytes = Encoding.UTF8.GetBytes(tokenWithTimestamp);
            // The UTF-8 bytes are RSA-encrypted with the public key and sent as Base64, together
            // with the challenge and the NIP context.
            byte[] encrypted = _cryptographyService.EncryptKsefTokenWithRSAUsingPublicKey(tokenBytes);
            string encryptedTokenB64 = Convert.ToBase64String(encrypted);

            var authKSeFTokenRequest = AuthKsefTokenRequestBuilder.Create()
               .WithChallenge(challengeResponse.Challenge)
               .WithContext(AuthenticationTokenContextIdentifierType.Nip, credentials.Nip)
               .WithEncryptedToken(encryptedTokenB64)
               .Build();

            return await KSeFClient.SubmitKsefTokenAuthRequestAsync(authKSeFTokenRequest, default).ConfigureAwait(false);
        }

        async Task<SignatureResponse> GetCertificateSignature(AuthenticationChallengeResponse challengeResponse, CredentialsData credentials)
        {
            // This is checked again so that a direct call with token-only credentials fails with a
            // clear message.
            if (credentials.authMethod != AuthMethod.Certificate)
                throw new InvalidOperationException("XAdES authentication requires certificate credentials.");

            var authTokenRequest = AuthTokenRequestBuilder.Create()
               .WithChallenge(challengeResponse.Challenge)
               .WithContext(AuthenticationTokenContextIdentifierType.Nip, credentials.Nip)
               .WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum.CertificateSubject)
               .Build();

            if (credentials.Certificate is null)
                throw new InvalidOperationException("Brak certyfikatu");

            X509Certificate2 certificate = credentials.Certificate;

            // What gets submitted is the signed XML string, not the request object: the request is
            // serialised, then signed with the certificate.
            string unsignedXml = AuthenticationTokenRequestSerializer.SerializeToXmlString(authTokenRequest);

            string signedXml = SignatureService.Sign(unsignedXml, certificate);

            return await KSeFClient.SubmitXadesAuthRequestAsync(signedXml, false, false, default).ConfigureAwait(false);
        }

        #endregion
    }
}
