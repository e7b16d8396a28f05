using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeFLibrary;
using KSeFLibrary.Core;
using KSeFLibrary.Core.Exceptions;
using KSeFLibrary.Core.Interfaces;

namespace KSeFLibrary.Services;

/// <summary>
/// Caches access and refresh tokens per NIP in the base class cache file and gets new ones by
/// refresh or by full challenge authentication.
/// </summary>
public abstract class KSeFAuthService : KSeFDataFetchBase<TokensData, string>, IKSeFAuthService
{
    protected KSeFAuthService(IKSeFClient kSeFClient, IStorageService storageService) : base(kSeFClient, storageService)
    {
    }
    
    protected override string CacheFile => "token.token";
    
    /// <summary>
    /// Generates the authentication signature for the given challenge using the provided credentials.
    /// Implementations determine how the challenge is signed (scheme, certificate source, etc.).
    /// </summary>
    protected abstract Task<SignatureResponse> GetSignature(AuthenticationChallengeResponse challengeResponse, CredentialsData credentials);

    /// <summary>
    /// Gets an access token based on the provided credentials asynchronously. Token is refreshed or acquired if necessary
    /// </summary>
    /// <param name="credentials">The credentials used to authenticate and obtain the access token. Cannot be null.</param>
    public override async Task<string> Get(CredentialsData credentials)
    {
        // Double-checked locking
        await EnsureInitialized().ConfigureAwait(false);

        // Try to get cached token
        if (TryGetValidItem(credentials.Nip, out var cachedToken))
        {
            return cachedToken;
        }

        // Token not available or Invalid `refresh token` - acquire lock
        await _lock.WaitAsync().ConfigureAwait(false);

        // Re-checks under the lock so callers queued behind a refresh reuse its token instead of
        // authenticating again.
        try
        {
            // Otherwise it might have been refreshed/reloaded by another thread
            if (TryGetValidItem(credentials.Nip, out var lockedToken))
            {
                return lockedToken;
            }

            // Refresh access token
            await RefreshAccessToken(credentials).ConfigureAwait(false);

            if (TryGetValidItem(credentials.Nip, out var refreshedToken))
            {
                return refreshedToken;
            }

            // Reached when authentication succeeded but returned no access token, or one that
            // expires within the safety margin.
            throw new InvalidOperationException("Cannot get a valid access token.");
        }
        finally
        {
            _lock.Release();
        }
    }
    
    protected bool TryGetValidItem(string nip, out string token)
    {
        token = string.Empty;
        // An entry whose access token is missing or near expiry counts as absent, even if its
        // refresh token is still valid.
        if (!_items.TryGetValue(nip, out var entry) || !IsTokenValid(entry.AccessToken))
        {
            return false;
        }
        token = entry.AccessToken.Token;
        return true;
    }
    
    private async Task RefreshAccessToken(CredentialsData credentials)
    {
        var tokensData = GetTokensData(credentials.Nip);

        // Without a valid refresh token a full authentication is needed
        if (!IsTokenValid(tokensData.RefreshToken))
        {
            // Fallback: full authentication
            await FetchTokens(credentials).ConfigureAwait(false);
            return;
        }
        try
        {
            var response = await KSeFClient.RefreshAccessTokenAsync(tokensData.RefreshToken.Token)
                .ConfigureAwait(false);

            // Only the access token is replaced; the existing refresh token and its expiry are
            // kept.
            _items[credentials.Nip] = tokensData with {AccessToken = response.AccessToken};
            Persist();
        }
        catch
        {
            // Fallback: full authentication
            await FetchTokens(credentials).ConfigureAwait(false);
        }
    }

    private async Task FetchTokens(CredentialsData credentials)
    {
        var challengeResponse = await KSeFClient.GetAuthChallengeAsync().ConfigureAwait(false);

        // Sign challenge with the credentials.
        var signatureResponse = await GetSignature(challengeResponse, credentials).ConfigureAwait(false);

        // Wait for authentication to complete, up to two minutes
        var startTime = DateTime.UtcNow;
        var timeout = TimeSpan.FromMinutes(2);
        AuthStatus? status;
        do
        {
            status = await KSeFClient
                .GetAuthStatusAsync(signatureResponse.ReferenceNumber, signatureResponse.AuthenticationToken.Token)
                .ConfigureAwait(false);

            // Code 200 means done; any other code waits one second before the loop condition is
            // checked.
            if (status.Status.Code != 200)
            {
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        } while (status.Status.Code == 100 && DateTime.UtcNow - startTime < timeout);

        if (status.Status.Code != 200)
        {
            throw new KSeFAuthenticationException(status.Status.Description, status.Status.Code);
        }

        // Obtain access token.
        var tokenResponse = await KSeFClient
            .GetAccessTokenAsync(signatureResponse.AuthenticationToken.Token)
            .ConfigureAwait(false);

        // Starts from the current entry so a token missing from the response keeps its previous
        // value.
        var currentData = GetTokensData(credentials.Nip);

        if (tokenResponse?.AccessToken is not null)
            currentData = currentData with
            {
                AccessToken = new TokenInfo
                {
                    Token = tokenResponse.AccessToken.Token,
                    ValidUntil = tokenResponse.AccessToken.ValidUntil
                }
            };

        if (tokenResponse?.RefreshToken is not null)
            currentData = currentData with
            {
                RefreshToken = new TokenInfo
                {
                    Token = tokenResponse.RefreshToken.Token,
                    ValidUntil = tokenResponse.RefreshToken.ValidUntil
                }
            };

        _items[credentials.Nip] = currentData;

        Persist();
    }

    private TokensData GetTokensData(string nip)
    {
        return _items.TryGetValue(nip, out var entry) ? entry : new TokensData(null, null);
    }

    private bool IsTokenValid(TokenInfo token)
    {
        // Tokens within 10 seconds of expiry count as expired, so a token does not lapse during
        // the request that uses it.
        return token is not null && token.ValidUntil > _currentDate.AddSeconds(10);
    }
}
