using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>A site the user is entitled to, as its entitlement token describes it.</summary>
public class Site(string name, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways, List<ConnectionBroker> connectionBrokers,
    bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
{
    public string Name { get; } = name;
    public string AllocatedIpv4 { get; } = allocatedIpv4;
    public string AllocatedIpv6 { get; } = allocatedIpv6;
    public List<Gateway.Types.Gateway> Gateways { get; } = gateways;
    public List<ConnectionBroker> ConnectionBrokers { get; } = connectionBrokers;
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;
    public List<string> Routes { get; } = routes;
    public List<string> ExcludedRoutes { get; } = excludedRoutes;
    public SpaConfigWithMode SpaConfigWithMode { get; } = spaConfigWithMode;
}

/// <summary>What the VPN driver is to deploy: the sites, the client certificate (base64 PKCS#12) and the CA (PEM).</summary>
public class SiteConfig
{
    public List<Site> Sites { get; set; } = new();
    public string Certificate { get; set; }
    public string CaCertificate { get; set; }
}
