/*
 * Holds one snapshot of site statuses keyed by site name, and the parameterless constructor gives
 * an empty snapshot.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>The status of every deployed site, by site name.</summary>
public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; }

    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        // Keeps the given dictionary itself, so later changes to it show through Statuses.
        Statuses = statuses;
    }
}

public class SiteStatus
{
    public string GatewayId { get; set; }
    public string Host { get; set; }
    public string Ip { get; set; }
    public string NatMode { get; set; }
    /// <summary>"disconnected", "connected" or "up".</summary>
    public string Status { get; set; }
    public VpnErrorCode VpnErrorCode { get; set; }

    public override string ToString() => $"{Status} {GatewayId} {Host} {Ip} {VpnErrorCode}";
}
