using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>A site the user is entitled to, as its entitlement token describes it.</summary>
public class Site(string name, string ipv4, string ipv6, List<Gateway.Types.Gateway> gateways, List<ConnectionBroker> connectionBrokers,
    bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
{
    public string Name { get; } = name;
    public string Ipv4 { get; } = ipv4;
    public string Ipv6 { get; } = ipv6;
    public List<Gateway.Types.Gateway> Gateways { get; } = gateways;
    public List<ConnectionBroker> ConnectionBrokers { get; } = connectionBrokers;
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;
    public List<string> Routes { get; } = routes;
    public List<string> ExcludedRoutes { get; } = excludedRoutes;
    public SpaConfigWithMode SpaConfigWithMode { get; } = spaConfigWithMode;
}
