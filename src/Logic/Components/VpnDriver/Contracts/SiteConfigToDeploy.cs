using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public static class SiteConfigToDeploy
{
    /// <summary>The status entries, keyed by site name, that one device status event gives.</summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode code, string natMode)
    {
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
}
