using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>Keeps the session's app shortcuts to the apps that the sites the user is entitled to publish.</summary>
public class ClientAppLogic : IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SitesLogic _sitesLogic;
    private readonly AppShortcutStore _appShortcutStore;
    /// <summary>
    /// Empty until the first entitlement update, so no shortcuts are published before then.
    /// </summary>
    private HashSet<string> _entitledSites = new();

    public ClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, AppShortcutStore appShortcutStore)
    {
        _tokenProvider = tokenProvider;
        _sitesLogic = sitesLogic;
        _appShortcutStore = appShortcutStore;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        // A site whose entitlement list is empty counts as not entitled; the set is replaced, not
        // merged.
        _entitledSites = siteEntitlements.Where(site => site.Entitlements.Count > 0).Select(site => site.SiteName).ToHashSet();
    }

    public Task ProcessAsync()
    {
        // Every tick hands the store the full set, leaving out sites without apps, so shortcuts of
        // sites no longer entitled disappear.
        _appShortcutStore.Update(_sitesLogic.ClientAppSources
            .Where(source => _entitledSites.Contains(source.Key) && source.Value.Apps.Count > 0)
            .ToDictionary(source => source.Key, source => source.Value.Apps));
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        // An empty set clears the session's shortcuts.
        _appShortcutStore.Update(new());
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        // Null authorization data clears every entitlement.
        ParseEntitlementToken(authorizationData?.SiteEntitlements ?? []);
        return Task.CompletedTask;
    }
}
