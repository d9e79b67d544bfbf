/*
 * Data types for a VPN deployment, nested from deployment to sites to gateways, with the
 * deployment compared and hashed through its serialized JSON text.
 */
using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// The sites to connect, with DNS and proxy auto-config. Two deployments are equal when their JSON is,
/// so the gateways' run-time health fields take no part.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();
    public List<string> DnsServers { get; set; }
    public List<string> SearchDomains { get; set; }
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// Both sides are serialized on every call, and lists keep their order in JSON, so the same
    /// sites or gateways listed in another order compare unequal.
    /// </summary>
    public override bool Equals(object obj) => obj is VpnDeployment other && this.ToJson() == other.ToJson();

    /// <summary>
    /// Hashes the same JSON string that Equals compares, so equal deployments always give equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => this.ToJson().GetHashCode();
}

public class VpnSite
{
    public string Name { get; set; }
    public string Ip4 { get; set; }
    public string Ip6 { get; set; }
    public List<string> Routes { get; set; } = new();
    public List<string> ExcludedRoutes { get; set; } = new();
    public List<VpnGateway> Gateways { get; set; } = new();
    public SpaConfigWithMode SpaConfigWithMode { get; set; }
    public bool EntitlementBasedRouting { get; set; }
    public string ConnectionBrokers { get; set; }
}

public class VpnGateway
{
    public string Id { get; set; }
    public string Hostname { get; set; }
    public int Port { get; set; }
    /// <summary>"dtls", "quic", otherwise TLS.</summary>
    public string Protocol { get; set; }
    public int Weight { get; set; }

    /// <summary>
    /// These run-time fields are left out of the JSON, so they are neither carried in a serialized
    /// deployment nor counted by Equals.
    /// </summary>
    [JsonIgnore]
    public DateTime DeadAt { get; set; } = DateTime.MinValue;
    [JsonIgnore]
    public uint AppsTotal { get; set; }
    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }
    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
}
