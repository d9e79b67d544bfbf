/*
 * Builds a Site from an entitlement token's site and token info, together with the caller's SPA
 * configuration and mode.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System.Linq;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            string name = entitlementToken.SiteInfo.Name;
            // Missing route lists become empty ones. Gateways and ConnectionBrokers are projected
            // directly, so the token must carry non-null lists for both.
            var routes = entitlementToken.SiteInfo.Routes ?? new();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new();
            var ipv4Address = entitlementToken.TokenInfo.AllocatedIpv4;
            var ipv6Address = entitlementToken.TokenInfo.AllocatedIpv6;
            // The VPN protocol enum is passed as its lowercased member name, so a member named Abc
            // becomes "abc"; name, host and weight are copied unchanged.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
            var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers.Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();
            
            return new Site(name, ipv4Address, ipv6Address, gateways, connectionBrokers, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
