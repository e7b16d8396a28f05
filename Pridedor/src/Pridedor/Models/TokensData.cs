/*
 * Immutable pairing of the access token with the refresh token.
 */
using KSeF.Client.Core.Models.Authorization;

namespace Pridedor.Models;

public record TokensData(
    TokenInfo AccessToken,
    TokenInfo RefreshToken);
