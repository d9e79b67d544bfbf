using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the session's tokens. New tokens raise the update events; a gateway's request for a new token marks
/// the matching token Expiring (claims) or Expired (entitlements) so the controller logic renews it.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken _claimsToken;
    private AuthenticationData _authenticationData;
    private AuthorizationData _authorizationData;
    private TokenValidity _claimsTokenValidity;

    public event Action<AuthenticationData> OnClaimsTokenUpdated;
    public event Action OnClaimsTokenExpired;
    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        set
        {
            // A null token is stored as is; validity stays unchanged and no event is raised.
            _claimsToken = value;
            if (value == null)
            {
                return;
            }
            // Validity is set before the event, so handlers see Valid.
            ClaimsTokenValidity = TokenValidity.Valid;
            // Without authentication data, the token is stored but no update event is raised.
            if (_authenticationData != null)
            {
                _authenticationData.ClaimsToken = value;
                OnClaimsTokenUpdated?.Invoke(_authenticationData);
            }
        }
    }

    public AuthenticationData AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value != null)
            {
                // Goes through the ClaimsToken setter, which writes the token back into this data
                // and raises OnClaimsTokenUpdated.
                ClaimsToken = value.ClaimsToken;
            }
        }
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                EntitlementTokensValidity = TokenValidity.Valid;
                // Blocks the setter until every handler has finished; SiteStatusProvider rebuilds
                // its config inside this call.
                AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, value).GetAwaiter().GetResult();
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            // The event fires only on the change into Expired; setting Expired again does not
            // raise it again.
            var expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public EntitlementToken GetEntitlementToken(string siteName)
    {
        // The first token whose site has this name; null when no authorization data exists.
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        // A null ID never matches, even when no claims token is held.
        if (tokenId == null || tokenId != _claimsToken?.Info.TokenId)
        {
            return false;
        }
        Log.Info($"Claims token '{tokenId}' is to be refreshed.");
        ClaimsTokenValidity = TokenValidity.Expiring;
        return true;
    }

    public bool UpdateTokenId(string tokenId)
    {
        // The claims token is checked first, so an ID matching both expires only the claims token.
        if (tokenId != null && tokenId == _claimsToken?.Info.TokenId)
        {
            Log.Info($"A new claims token is required instead of '{tokenId}'.");
            ClaimsTokenValidity = TokenValidity.Expired;
            return true;
        }
        if (tokenId != null && _authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"New entitlement tokens are required instead of '{tokenId}'.");
            EntitlementTokensValidity = TokenValidity.Expired;
            return true;
        }
        return false;
    }

    public void CleanUp()
    {
        // The fields are cleared directly, so no event is raised, not even OnClaimsTokenExpired.
        _claimsToken = null;
        _authenticationData = null;
        _authorizationData = null;
        _claimsTokenValidity = TokenValidity.Uninitialized;
        EntitlementTokensValidity = TokenValidity.Uninitialized;
    }
}
