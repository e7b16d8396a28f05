/*
 * A pair of optional access and refresh tokens; the empty constructor sets both to null.
 */
using KSeF.Client.Core.Models.Authorization;

namespace KSeFLibrary.Core
{
    public record TokensData(TokenInfo? AccessToken, TokenInfo? RefreshToken)
    {
        public TokensData() : this(null, null) { }
    }
}
