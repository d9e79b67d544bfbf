using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The site state of one session: the config built from the entitlement tokens and the VPN certificate,
/// and the latest site statuses of the driver. New tokens or a new certificate rebuild the config.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Keyed by site ID and matched against the site name in CreateSite. Entries stay until this
    /// provider is dropped, and the latest relay for a site wins.
    /// </summary>
    private readonly Dictionary<string, List<Gateway>> _relayedGateways = new();
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    /// <summary>
    /// Guarded by lock(this); the two collections above each use their own lock.
    /// </summary>
    private Sites _sites = new();
    private bool _sitesChanged;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        // Both subscriptions are removed in Dispose. Without it, the providers keep this instance
        // alive and it keeps rebuilding configs.
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
    }

    public event Action<SiteConfig> OnSiteConfigUpdated;

    public bool Suspended { get; set; }
    public SiteConfig SiteConfig { get; private set; }

    public Sites Sites
    {
        get
        {
            lock (this)
            {
                return _sites;
            }
        }
        set
        {
            lock (this)
            {
                _sites = value;
                _sitesChanged = true;
            }
        }
    }

    public bool ArePrerequisitesFulfilled()
    {
        // An Expiring claims token still counts; only Expired, a missing token or a missing VPN
        // certificate blocks.
        return !Suspended && _tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               _certificateProvider.VpnCertificate != null;
    }

    public void UpdateSiteConfig()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens;
        // Without authorization data the config becomes null, and listeners still get the event
        // with null.
        SiteConfig = tokens == null ? null : new SiteConfig
        {
            Sites = tokens.Select(CreateSite).ToList(),
            Certificate = _certificateProvider.VpnCertificate,
            CaCertificate = _certificateProvider.CaCertificate
        };
        // Raised on the caller's thread and outside any lock.
        OnSiteConfigUpdated?.Invoke(SiteConfig);
    }

    /// <summary>The statuses, and whether they changed since the last call.</summary>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (this)
        {
            sites = _sites;
            var changed = _sitesChanged;
            // Cleared under the same lock, so each change is reported to only one caller.
            _sitesChanged = false;
            return changed;
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_disconnectedGateways)
        {
            // Copied and cleared under one lock, so a gateway added meanwhile is neither lost nor
            // returned twice.
            var disconnected = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return disconnected;
        }
    }

    public void SetAllSitesDisconnected()
    {
        lock (this)
        {
            // A new Sites object with every field kept but the status, so callers holding the old
            // object do not see it change.
            _sites = new Sites(_sites.Statuses.ToDictionary(site => site.Key, site => new SiteStatus
            {
                GatewayId = site.Value.GatewayId,
                Host = site.Value.Host,
                Ip = site.Value.Ip,
                NatMode = site.Value.NatMode,
                Status = "disconnected",
                VpnErrorCode = site.Value.VpnErrorCode
            }));
            _sitesChanged = true;
        }
    }

    /// <summary>A gateway's list of its site's gateways replaces the one of the entitlement token.</summary>
    public void HandleGatewayConfigRelay(string siteId, GatewayConfigRelay gatewayConfigRelay)
    {
        lock (_relayedGateways)
        {
            _relayedGateways[siteId] = gatewayConfigRelay.Gateways;
        }
        // The config is rebuilt at once so the relayed list takes effect.
        UpdateSiteConfig();
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
    }

    private Site CreateSite(EntitlementToken token)
    {
        var spa = _certificateProvider.GetSpa(token);
        // A site without an SPA key gets no SPA config; one with a key always uses TCP mode.
        var site = SiteParser.CreateSite(token, spa.Key == null ? null : new SpaConfigWithMode { Mode = "TCP", Name = spa.Name, Key = spa.Key });
        lock (_relayedGateways)
        {
            if (_relayedGateways.TryGetValue(site.Name, out var gateways))
            {
                // The relayed list replaces the token's gateways; it is not merged with them.
                site.Gateways.Clear();
                site.Gateways.AddRange(gateways);
            }
        }
        return site;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }
}
