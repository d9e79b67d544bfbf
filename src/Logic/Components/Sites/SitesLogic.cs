/*
 * Reconciles per-site gateway logics with the given site statuses and drives them on every tick.
 * SynchronizeSitesAsync first applies a changed Sites snapshot, then processes every gateway logic
 * and reports Working while any still needs an update. It raises OnAllSitesUnavailableAsync once
 * every site has been down for the set time. ApplySites creates a gateway logic for each site that
 * is up, replaces it when the gateway changes, removes it when the site goes down or disappears,
 * and records since when each site has been down.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps one gateway logic for each site whose tunnel is up, drives them on every tick and tells when
/// every site has been down for a while.
/// </summary>
public class SitesLogic(IGatewayLogicFactory gatewayLogicFactory)
{
    private const int AllSitesDownSeconds = 60;
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new();
    private readonly Dictionary<string, ClientAppSource> _clientAppSources = new();
    /// <summary>
    /// Holds only sites that are currently not up, each with the time it was first seen down.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _downSince = new();
    private int _siteCount;
    private Types.Sites _sites = new();

    public event Func<Task> OnAllSitesUnavailableAsync;

    public LogicStatus Status { get; private set; } = LogicStatus.Idle;

    public IReadOnlyDictionary<string, ClientAppSource> ClientAppSources => _clientAppSources;

    public async Task SynchronizeSitesAsync(Types.Sites sites, bool hasChanged, Time currentTime)
    {
        if (hasChanged)
        {
            ApplySites(sites);
        }

        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Process(currentTime);
        }
        Status = _gatewayLogics.Values.Any(gatewayLogic => gatewayLogic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;

        var now = DateTimeOffset.UtcNow;
        // Fires only when every known site is in _downSince, whose keys are a subset of the
        // statuses, and each has been down for at least 60 s. The _siteCount > 0 check stops an
        // empty site list from firing, since All is true on an empty set.
        if (_siteCount > 0 && _downSince.Count == _siteCount && _downSince.Values.All(since => (now - since).TotalSeconds >= AllSitesDownSeconds))
        {
            Log.Warn($"All {_siteCount} sites have been unavailable for {AllSitesDownSeconds} seconds.");
            // Resetting before raising the event spaces out repeats: sites down since t=0 fire at
            // t=60, then again at t=120 if they are still down.
            ResetAllSitesDownTimeStamp();
            await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var site in _downSince.Keys.ToList())
        {
            _downSince[site] = now;
        }
    }

    /// <summary>The gateways of the fallback sites are told which sites can't be reached.</summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        foreach (var site in fallbackSites)
        {
            if (_gatewayLogics.TryGetValue(site, out var gatewayLogic))
            {
                gatewayLogic.NotifySitesUnreachableUpdated(unreachableSites);
            }
        }
    }

    public Session.SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        // Only "up" counts, and an empty status map gives None because the zero check comes first.
        var up = _sites.Statuses.Values.Count(status => status.Status == "up");
        return up == 0 ? Session.SessionLogic.ConnectedSitesStatus.None
            : up == _sites.Statuses.Count ? Session.SessionLogic.ConnectedSitesStatus.All
            : Session.SessionLogic.ConnectedSitesStatus.Partially;
    }

    public List<Types.SiteItem> GetSites() => _sites.Statuses
        .Select(pair => new Types.SiteItem { Name = pair.Key, Status = pair.Value.Status })
        .OrderBy(site => site.Name)
        .ToList();

    public ValueTask DisposeAsync()
    {
        foreach (var site in _gatewayLogics.Keys.ToList())
        {
            RemoveGatewayLogic(site);
        }
        return ValueTask.CompletedTask;
    }

    private void ApplySites(Types.Sites sites)
    {
        _sites = sites;
        var now = DateTimeOffset.UtcNow;
        foreach (var (site, status) in sites.Statuses)
        {
            var up = status.Status == "up";
            if (up)
            {
                _downSince.Remove(site);
            }
            else
            {
                // TryAdd keeps the first down time, so a site reported down again does not restart
                // its timer.
                _downSince.TryAdd(site, now);
            }

            // A site that went down, or is now served by a different gateway, loses its gateway
            // logic; an up site then gets a new one below.
            if (_gatewayLogics.TryGetValue(site, out var gatewayLogic) && (!up || gatewayLogic.GatewayName != status.GatewayId))
            {
                RemoveGatewayLogic(site);
            }
            if (up && !_gatewayLogics.ContainsKey(site))
            {
                if (!_clientAppSources.TryGetValue(site, out var clientAppSource))
                {
                    // The client app source outlives gateway logics, so a recreated gateway reuses
                    // the site's source.
                    _clientAppSources[site] = clientAppSource = new ClientAppSource();
                }
                var created = gatewayLogicFactory.CreateGatewayLogic(site, status.GatewayId, $"{site}/{status.GatewayId}", clientAppSource);
                // When the factory returns null, the site has no gateway logic until a later
                // ApplySites tries again.
                if (created != null)
                {
                    _gatewayLogics[site] = created;
                }
            }
        }

        foreach (var site in _gatewayLogics.Keys.Except(sites.Statuses.Keys).ToList())
        {
            RemoveGatewayLogic(site);
        }
        foreach (var site in _downSince.Keys.Except(sites.Statuses.Keys).ToList())
        {
            _downSince.Remove(site);
        }
        _siteCount = sites.Statuses.Count;
    }

    private void RemoveGatewayLogic(string site)
    {
        // Assumes the site has a gateway logic; callers either check first or enumerate existing
        // keys.
        _gatewayLogics[site].Dispose();
        _gatewayLogics.Remove(site);
    }
}
