using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>The signed claims token of a signed-in user, with what the client reads of it.</summary>
public class ClaimsToken
{
    public string Token { get; init; }
    public ClaimsTokenInfo Info { get; init; }

    public override string ToString() => Info?.ToString();
}

public class ClaimsTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; init; }

    [JsonPropertyName("sub")]
    public string Username { get; init; }

    [JsonPropertyName("dn")]
    public string DistinguishedName { get; init; }

    [JsonPropertyName("exp")]
    public long ExpiresAt { get; init; }

    public DateTime ExpirationTime => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).LocalDateTime;

    public override string ToString() => $"Id: {TokenId}, User: {Username}, DN: {DistinguishedName}, Expires: {ExpirationTime:u}";
}

/// <summary>The entitlement token of one site.</summary>
public class EntitlementToken
{
    public string Raw { get; init; }
    public SiteInfo SiteInfo { get; init; }
    public EntitlementTokenInfo TokenInfo { get; init; }
    public SiteEntitlements SiteEntitlements { get; init; }
}

public struct EntitlementTokenInfo
{
    public string TokenId { get; init; }
    public DateTime ExpirationTime { get; init; }
    public string AllocatedIpv4 { get; init; }
    public string AllocatedIpv6 { get; init; }
}

public class SiteInfo
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }
    public int ApiVersion { get; init; }
    public string SpaKey { get; init; }
    public string SpaKeyName { get; init; }
    public List<string> Routes { get; init; }
    public List<string> ExcludedRoutes { get; init; }
    public bool EntitlementBasedRouting { get; init; }
    public List<GatewayInfo> Gateways { get; init; } = new();
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; init; } = new();
}

public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}

public class GatewayInfo
{
    public string Name { get; init; }
    /// <summary>Host, or host:port.</summary>
    public string Host { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
    public VpnProtocol VpnProtocol { get; init; }
    public int Weight { get; init; }
}

public class ConnectionBrokerInfo
{
    public string Name { get; init; }
    public string Host { get; init; }
}

public class SiteEntitlements
{
    public string SiteName { get; init; }
    public List<Entitlement> Entitlements { get; init; } = new();

    public string ToEntitlementLogString() => $"Site '{SiteName}': {string.Join(", ", Entitlements.Select(e => $"{e.Name} [{string.Join(", ", e.PolicyNames)}]"))}";
}

public class Entitlement
{
    public string Name { get; init; }
    public List<string> PolicyNames { get; init; } = new();
}

/// <summary>The device's own ("untrusted") claims, sent along to the controller and the gateways.</summary>
public class DeviceClaimsToken
{
    public Dictionary<string, object> Claims { get; init; } = new();

    public override string ToString() => string.Join(", ", Claims.Select(claim => $"{claim.Key}={claim.Value}"));
}

/// <summary>What the controller answered to a sign-in.</summary>
public class AuthenticationData
{
    public AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
        string onBoardingCookie, List<string> dnsServers, List<string> dnsSearchDomains, bool blockLocalDnsRequests,
        bool enforceWindowsNetworkProfileAsDomain, PasswordWarningContract passwordWarning, int inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims;
        DeviceScriptChecksums = deviceScriptChecksums;
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    public ClaimsToken ClaimsToken { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
    public string OnBoardingCookie { get; }
    public List<string> DnsServers { get; }
    public List<string> DnsSearchDomains { get; }
    public bool BlockLocalDnsRequests { get; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; }
    public PasswordWarningContract PasswordWarning { get; }
    public int InactivityTimeoutMinutes { get; }
    public bool NetworkInactivityTimeoutEnabled { get; }
}

/// <summary>What the controller answered to an authorization: the entitlement tokens and the settings that come with them.</summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();
    public IEnumerable<SiteEntitlements> SiteEntitlements => Tokens.Select(token => token.SiteEntitlements);
    public List<object> RingfenceRules { get; init; }
    public string ProxyAutoConfigUrl { get; init; }
    public bool ProxyAutoConfigPersist { get; init; }
    public string TrustedNetworkCheckDnsSuffix { get; init; }
    public ControllerDefinedClientSettings ClientSettings { get; init; }
    public ProfileSettingsContract ProfileSettings { get; init; }
    public string HelpUrl { get; init; }
    public ClaimsToken ClaimsToken { get; init; }
    public string MessageOfTheDay { get; init; }
    public string ClientUpdateUrl { get; init; }
    public bool ForceClientUpdate { get; init; }
}

/// <summary>A claims or entitlement token that cannot be read.</summary>
public class InvalidClaimsTokenException(string message, Exception inner = null) : Exception(message, inner);
