using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>What the UI shows of a session.</summary>
public class SessionDetails
{
    public string Username { get; set; }
    public bool ClaimsTokenExpired { get; set; }
    public List<SiteItem> Sites { get; set; } = new();
    public List<SiteEntitlements> Entitlements { get; set; } = new();
    public bool Suspended { get; set; }
    public bool SuspendedByPolicy { get; set; }
    public bool PortalBannerShown { get; set; }
}

/// <summary>
/// Keeps the session details up to date from the tokens and the sites, and tells which sites are
/// unreachable and which are up to stand in for them.
/// </summary>
public class SessionDetailsHandler
{
    private List<string> _unreachableSites = new();

    public event Action OnSessionDetailsUpdated;
    public event Action<List<string>, List<string>> OnSitesUnreachableUpdated;
    public event Action OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; private set; } = new();

    public void OnNewClaimsToken(AuthenticationData authenticationData)
    {
        SessionDetails.Username = authenticationData?.ClaimsToken?.Info?.Username;
        SessionDetails.ClaimsTokenExpired = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.ClaimsTokenExpired = true;
        OnSessionDetailsUpdated?.Invoke();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        SessionDetails.Entitlements = authorizationData?.SiteEntitlements.ToList() ?? new List<SiteEntitlements>();
        OnSessionDetailsUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>A signed-out session shows nothing but whether the banner was seen.</summary>
    public void CleanUp()
    {
        SessionDetails = new SessionDetails { PortalBannerShown = SessionDetails.PortalBannerShown };
        _unreachableSites = new List<string>();
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>Sites that are not up are unreachable; the gateways of those that are up are told of them.</summary>
    public void UpdateSites(List<SiteItem> sites)
    {
        sites ??= new List<SiteItem>();
        var changed = sites.Count != SessionDetails.Sites.Count || sites.Where((site, i) => !site.Equals(SessionDetails.Sites[i])).Any();
        SessionDetails.Sites = sites;
        if (!changed)
        {
            return;
        }

        var unreachable = sites.Where(site => site.Status != "up").Select(site => site.Name).ToList();
        if (!unreachable.SequenceEqual(_unreachableSites))
        {
            _unreachableSites = unreachable;
            OnSitesUnreachableUpdated?.Invoke(sites.Where(site => site.Status == "up").Select(site => site.Name).ToList(), unreachable);
        }
        OnSessionDetailsUpdated?.Invoke();
        OnWebStatusUpdated?.Invoke();
    }

    public object GetEntitlementsContracts() => SessionDetails.Entitlements;
}
