// Part of the stand-in for the collective's servers: the classes of its data file (users, identity
// providers and sites), read with System.Text.Json in camelCase, case-insensitively.
using System.Text.Json;

namespace Collective;

public sealed class CollectiveConfig
{
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public int Port { get; set; }
    public bool NextCa { get; set; }
    public string MessageOfTheDay { get; set; }
    // The client policy the controller hands out: idle sign-out, the trusted network's DNS suffix, a client update to offer,
    // and the profile configuration it pushes ({ "controlledByAdmin", "force", "profiles": [links] }).
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
    public string TrustedNetworkCheckDnsSuffix { get; set; }
    public string ClientUpdateUrl { get; set; }
    public System.Text.Json.Nodes.JsonObject ProfileSettings { get; set; }
    public List<IdentityProviderConfig> IdentityProviders { get; set; } = [];
    public List<UserConfig> Users { get; set; } = [];
    public List<SiteConfig> Sites { get; set; } = [];

    public static CollectiveConfig Load(string path)
    {
        var config = JsonSerializer.Deserialize<CollectiveConfig>(File.ReadAllBytes(path), ReadOptions)
            ?? throw new InvalidDataException($"{path} holds no collective configuration");
        config.IdentityProviders ??= [];
        config.Users ??= [];
        config.Sites ??= [];
        return config;
    }

    public IdentityProviderConfig FindProvider(string name)
    {
        return IdentityProviders.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public UserConfig FindUser(string username)
    {
        return Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class IdentityProviderConfig
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
}

public sealed class UserConfig
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string DistinguishedName { get; set; }
    public List<string> Sites { get; set; } = [];
    public bool Licensed { get; set; }
    public string OtpSecret { get; set; }
    // "totp" (the default), "push" (one-time passwords are approvals given through the stand-in) or "fido2" (a security
    // key's signature of the controller's challenge, the key registered at the first on-boarding).
    public string OtpType { get; set; }
    public int? PasswordExpiresInDays { get; set; }
}

public sealed class SiteConfig
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<string> Routes { get; set; } = [];
    public List<string> ExcludedRoutes { get; set; } = [];
    public bool EntitlementBasedRouting { get; set; }
    public string Ipv4Prefix { get; set; }
    public List<GatewayConfig> Gateways { get; set; } = [];
    public List<EntitlementConfig> Entitlements { get; set; } = [];
}

public sealed class GatewayConfig
{
    public string Name { get; set; }
    public int Port { get; set; }
    public string VpnProtocol { get; set; }
    public int Weight { get; set; }
}

public sealed class EntitlementConfig
{
    public string Name { get; set; }
    public List<string> PolicyNames { get; set; } = [];
}
