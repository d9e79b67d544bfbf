/*
 * Converts between the client's site types and the VPN library's types. A device status event
 * becomes one SiteStatus keyed by site name, and a SiteConfig becomes the deployment JSON text.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public static class SiteConfigToDeploy
{
    /// <summary>The status entries, keyed by site name, that one device status event gives.</summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode code, string natMode)
    {
        // The map holds only the given site. Down is reported as "disconnected", and any other
        // status as its enum name in lower case.
        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                GatewayId = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                NatMode = natMode,
                Status = status == VpnSiteStatus.Down ? "disconnected" : status.ToString().ToLowerInvariant(),
                VpnErrorCode = code
            }
        };
    }

    /// <summary>The deployment the proxy device reads; a gateway address without a port uses 443.</summary>
    public static string ConvertToDeployment(SiteConfig siteConfig)
    {
        // Sites and gateways are copied field by field. A site with no connection brokers gets
        // null instead of a serialized empty list, and the whole deployment is serialized with
        // ToJson.
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = site.AllocatedIpv4,
                Ip6 = site.AllocatedIpv6,
                Routes = site.Routes,
                ExcludedRoutes = site.ExcludedRoutes,
                Gateways = site.Gateways.Select(gateway =>
                {
                    // The port follows the last colon: "host:8443" gives host "host" and port
                    // 8443. Text after the colon that is not a number makes int.Parse throw.
                    var port = gateway.Address.LastIndexOf(':');
                    return new VpnGateway
                    {
                        Id = gateway.Id,
                        Hostname = port < 0 ? gateway.Address : gateway.Address[..port],
                        Port = port < 0 ? 443 : int.Parse(gateway.Address[(port + 1)..]),
                        Protocol = gateway.Protocol,
                        Weight = gateway.Weight
                    };
                }).ToList(),
                SpaConfigWithMode = site.SpaConfigWithMode,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                ConnectionBrokers = site.ConnectionBrokers.Count == 0 ? null : site.ConnectionBrokers.ToJson()
            }).ToList()
        }.ToJson();
    }
}
