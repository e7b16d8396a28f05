/*
 * Gets and caches KSeF access tokens for callers. GetAccessToken loads the token pair from a
 * storage file on first use and returns the cached access token while it has more than ten seconds
 * left; otherwise it renews the token under a one-slot lock. Renewal uses the refresh token while
 * that is valid, and falls back to full authentication, by certificate or by KSeF token, when it
 * is not or when the refresh call throws. Full authentication requests a challenge, submits a
 * signed or encrypted request, polls its status, stores the returned pair and writes it to
 * storage. ClearTokens drops both tokens and the file under the same lock.
 */
using KSeF.Client.Api.Builders.Auth;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using Pridedor.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pridedor.Services;

public class KsefTokenService
{
    private readonly ICryptographyService _cryptoService;
    private readonly IKSeFClient _ksefClient;
    private readonly IStorageService _storageService;
    private readonly CredentialService _credentialsService;
    private readonly ILogger<KsefTokenService> _logger;
    
    private const string TokenCacheFile = "token.token";

    /// <summary>
    /// Evaluated on every access, so each validity check compares against the current UTC time.
    /// </summary>
    private DateTimeOffset _currentDate => DateTimeOffset.UtcNow;
    
    private bool _initialized = false;
    
    /// <summary>
    /// Serializes the first load, renewal and clearing; with one slot, at most one caller runs the
    /// refresh or authentication path at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Both tokens start as null, which IsTokenValid treats as invalid, so with no stored file the
    /// first call goes through RefreshAccessToken straight to FetchTokens.
    /// </summary>
    private TokensData _tokens = new (null,null);
    
    public KsefTokenService(IKSeFClient ksefClient, ICryptographyService cryptoService,
        IStorageService storageService, CredentialService credentialsService, ILogger<KsefTokenService> logger)
    {
        _ksefClient = ksefClient ?? throw new ArgumentNullException(nameof(ksefClient));
        _cryptoService = cryptoService ?? throw new ArgumentNullException(nameof(cryptoService));
        _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
        _credentialsService = credentialsService ?? throw new ArgumentNullException(nameof(credentialsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    
    public async Task<string> GetAccessToken()
    {
        if(!_initialized)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after taking the lock, because another caller may have finished
                // loading while this one waited.
                if(!_initialized)
                {
                    LoadTokensFromStorage();
                    _initialized = true;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        if (IsTokenValid(_tokens.AccessToken))
        {
            _logger.LogInformation("Returning access token valid to: {date}, current date: {curr}", _tokens.AccessToken.ValidUntil, _currentDate);
            return _tokens.AccessToken.Token;
        }
        
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another caller may have renewed the token while this one waited on the lock, so it
            // is rechecked before any network call.
            if(IsTokenValid(_tokens.AccessToken))
            {
                return _tokens.AccessToken.Token;
            }
            _logger.LogInformation("Refreshing access token.");
            await RefreshAccessToken().ConfigureAwait(false);

            // RefreshAccessToken stores whatever the service returns without checking it, so a
            // missing or expired result is turned into an exception here.
            if (!IsTokenValid(_tokens.AccessToken))
            {
                _logger.LogError("Failed to refresh access token. Access token valid until: {access}, refresh token valid until: {refresh}",
                    _tokens.AccessToken?.ValidUntil, _tokens.RefreshToken?.ValidUntil);
                throw new Exception("Nie można odświeżyć tokena dostępu, brak ważnego tokena.");
            }
            
            return _tokens.AccessToken.Token;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task RefreshAccessToken()
    {
        // An absent or expired refresh token cannot be used, so full authentication replaces both
        // tokens instead.
        if (!IsTokenValid(_tokens.RefreshToken))
        {
            _logger.LogInformation("Refresh token invalid or null.");
            await FetchTokens().ConfigureAwait(false);
            return;
        }
        
        try
        {
           var response = await _ksefClient.RefreshAccessTokenAsync(_tokens.RefreshToken.Token).ConfigureAwait(false);
           // Only the access token is replaced; the refresh token is kept as it was and nothing is
           // written to storage on this path.
           _tokens = _tokens with { AccessToken = response.AccessToken };
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to refresh access token, fetching new ones.");
            // Any exception from the refresh call is logged and answered with full authentication,
            // whose own errors propagate to GetAccessToken.
            await FetchTokens().ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Certificate authentication takes precedence when both a usable certificate and a KSeF token
    /// are present; with no NIP, or with neither credential, it throws before any authentication
    /// request is sent.
    /// </summary>
    public async Task FetchTokens()
    {
        _credentialsService.ThrowLoadDataConditions();

        if (_credentialsService.Nip == null)
        {
            throw new InvalidOperationException("Błąd komunikacji, brak numeru NIP");
        }

        if (_credentialsService.HasUsableCertificate && _credentialsService.Certificate != null)
        {
            await FetchTokensWithCertificate(_credentialsService.Certificate, _credentialsService.Nip).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(_credentialsService.Token))
        {
            await FetchTokensWithKsefToken(_credentialsService.Token, _credentialsService.Nip).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidOperationException("Błąd komunikacji, brak tokena lub certyfikatu");
        }
    }
    
    private async Task FetchTokensWithCertificate(X509Certificate2 certificate, string nip)
    {
        var challenge = await _ksefClient.GetAuthChallengeAsync().ConfigureAwait(false);

        var authTokenRequest = AuthTokenRequestBuilder
            .Create()
            .WithChallenge(challenge.Challenge)
            .WithContext(AuthenticationTokenContextIdentifierType.Nip, nip)
            .WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum.CertificateSubject)
            .Build();
        
        var unsignedXml = AuthenticationTokenRequestSerializer.SerializeToXmlString(authTokenRequest);
        // The serialized request is signed with the certificate before submission; the submission
        // response feeds the same polling step as the token path.
        var signedXml = SignatureService.Sign(unsignedXml, certificate);

        var submission =
            await _ksefClient.SubmitXadesAuthRequestAsync(signedXml, verifyCertificateChain: false).ConfigureAwait(false);
        
        await GetTokens(submission).ConfigureAwait(false);
    }

    private async Task FetchTokensWithKsefToken(string token, string nip)
    {
        var challenge = await _ksefClient.GetAuthChallengeAsync().ConfigureAwait(false);

        // The token is joined to the challenge timestamp in Unix milliseconds, so a token T and a
        // challenge at 1700000000000 ms give the plaintext T|1700000000000, which is RSA-encrypted
        // and sent as base64.
        var timestampMs = challenge.Timestamp.ToUnixTimeMilliseconds();
        await _cryptoService.WarmupAsync().ConfigureAwait(false);
        var tokenWithTimestamp = $"{token}|{timestampMs}";
        var tokenBytes = Encoding.UTF8.GetBytes(tokenWithTimestamp);
        var encrypted = _cryptoService.EncryptKsefTokenWithRSAUsingPublicKey(tokenBytes);
        var encryptedTokenB64 = Convert.ToBase64String(encrypted);
        
        var authKsefTokenRequest = AuthKsefTokenRequestBuilder
            .Create()
            .WithChallenge(challenge.Challenge)
            .WithContext(AuthenticationTokenContextIdentifierType.Nip, nip)
            .WithEncryptedToken(encryptedTokenB64)
            .Build();
        
        var submission = await _ksefClient.SubmitKsefTokenAuthRequestAsync(authKsefTokenRequest).ConfigureAwait(false);

        await GetTokens(submission).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls the authentication status while the code is 100, for at most two minutes; if the final
    /// code is anything but 200, it throws with the service's own description.
    /// </summary>
    private async Task GetTokens(SignatureResponse submission)
    {
        _logger.LogInformation("Submitting: {reference}", submission.ReferenceNumber);
        var startTime = DateTime.UtcNow;
        var timeout = TimeSpan.FromMinutes(2);
        
        AuthStatus status;
        
        do
        {
            status = await _ksefClient
                .GetAuthStatusAsync(submission.ReferenceNumber, submission.AuthenticationToken.Token).ConfigureAwait(false);
            // The one-second delay is skipped once the status is 200, so the token exchange
            // follows at once; three polls returning 100 before a 200 add about three seconds.
            if (status.Status.Code != 200)
            {
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
        while (status.Status.Code == 100 && DateTime.UtcNow - startTime < timeout);

        if (status.Status.Code != 200)
        {
            _logger.LogError("Failed to get tokens, status: {@status}, elapsed time: {elapsed:mm\\:ss}", status, DateTime.UtcNow - startTime);
            throw new Exception(status.Status.Description);
        }
        
        var tokenResponse = await _ksefClient.GetAccessTokenAsync(submission.AuthenticationToken.Token).ConfigureAwait(false);

        // Each token is replaced only when the response contains it, so a response without a
        // refresh token keeps the previous one.
        if (tokenResponse?.AccessToken != null)
        {
            _tokens = _tokens with { AccessToken = new TokenInfo() { 
                    Token = tokenResponse.AccessToken.Token,
                    ValidUntil = tokenResponse.AccessToken.ValidUntil }
                };
        }

        if (tokenResponse?.RefreshToken != null)
        {
            _tokens = _tokens with { RefreshToken = new TokenInfo() {
                Token = tokenResponse.RefreshToken.Token, 
                ValidUntil = tokenResponse.RefreshToken.ValidUntil }
            };
        }

        // Failures here are logged and swallowed, so the in-memory tokens are still used for the
        // rest of the run.
        PersistTokens();
    }

    public async Task ClearTokens()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            _tokens = new TokensData(null, null);
            // Runs under the lock, so clearing cannot interleave with a renewal started from
            // GetAccessToken.
            _storageService.Delete(TokenCacheFile);
        }
        finally
        {
            _lock.Release();
        }
    }
    
    private void LoadTokensFromStorage()
    {
        var tokens = _storageService.Load<TokensData>(TokenCacheFile);
        // When Load returns null, both in-memory tokens stay null and the first request
        // authenticates from scratch.
        if (tokens == null)
        {
            return;
        }
        _logger.LogInformation("Loaded tokens, access token valid until: {access}, refresh token valid until: {refresh}",
            tokens.AccessToken?.ValidUntil, tokens.RefreshToken?.ValidUntil);
        _tokens = tokens;
    }
    
    /// <summary>
    /// Ten-second margin: a token valid until 12:00:05 is already treated as expired at 11:59:56,
    /// because 12:00:06 is past it, but is still valid at 11:59:54.
    /// </summary>
    private bool IsTokenValid(TokenInfo token) => token != null && token.ValidUntil > _currentDate.AddSeconds(10);
    
    private void PersistTokens()
    {
        try
        {
            _logger.LogInformation("Persisting tokens, access token valid until: {access}, refresh token valid until: {refresh}",
                _tokens.AccessToken?.ValidUntil, _tokens.RefreshToken?.ValidUntil);
            _storageService.Save(TokenCacheFile, _tokens);
        }
        catch(Exception e)
        {
            _logger.LogError("Failed to persist tokens: {@message}", e.Message);
        }
    }
}
