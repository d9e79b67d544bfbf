// Part of the stand-in for the collective's servers: the controller's claims tokens, entitlement
// tokens and SAML assertions (RS256 JWTs signed with the server's own key), computed from the data file.
using System.Security.Cryptography;
using System.Text.Json;

namespace Collective;

// Who a verified claims token speaks for.
internal sealed record Caller(string Jti, UserConfig User, string DistinguishedName, string Provider, IReadOnlyList<string> Claims);

// The gateways' ports come from the gateway ends once they listen.
internal sealed class TokenIssuer(CollectiveConfig config, RSA signingKey, IReadOnlyDictionary<GatewayConfig, int> gatewayPorts)
{
    private const int Lifetime = 3600;

    public string ClaimsToken(UserConfig user, string provider, IEnumerable<string> claims)
    {
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Jwt.Create(new
        {
            jti = Guid.NewGuid().ToString(),
            sub = user.Username,
            dn = user.DistinguishedName,
            idp = provider,
            iat = issuedAt,
            exp = issuedAt + Lifetime,
            claims = claims.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToDictionary(c => c, _ => true),
        }, signingKey);
    }

    // One token for each of the user's sites, in the order of the file's site list.
    public List<string> EntitlementTokens(UserConfig user)
    {
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var host = config.Users.IndexOf(user) + 2;
        return config.Sites
            .Where(site => user.Sites.Contains(site.Name, StringComparer.OrdinalIgnoreCase))
            .Select(site => Jwt.Create(new
            {
                jti = Guid.NewGuid().ToString(),
                sub = user.Username,
                iat = issuedAt,
                exp = issuedAt + Lifetime,
                allocatedIpv4 = site.Ipv4Prefix + host,
                allocatedIpv6 = (string)null,
                site = new
                {
                    id = site.Id,
                    name = site.Name,
                    description = site.Description,
                    apiVersion = 1,
                    spaKey = (string)null,
                    spaKeyName = (string)null,
                    routes = site.Routes,
                    excludedRoutes = site.ExcludedRoutes,
                    entitlementBasedRouting = site.EntitlementBasedRouting,
                    gateways = site.Gateways.Select(g => new
                    {
                        name = g.Name,
                        host = $"127.0.0.1:{gatewayPorts.GetValueOrDefault(g, g.Port)}",
                        vpnProtocol = g.VpnProtocol,
                        weight = g.Weight,
                    }),
                    connectionBrokers = Array.Empty<object>(),
                },
                entitlements = site.Entitlements.Select(e => new { name = e.Name, policyNames = e.PolicyNames }),
            }, signingKey))
            .ToList();
    }

    // The SAML identity provider's assertion for the user: audience "saml", good for five minutes.
    public string SamlAssertion(string username, string provider)
    {
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Jwt.Create(new
        {
            jti = Guid.NewGuid().ToString(),
            sub = username,
            idp = provider,
            aud = "saml",
            iat = issuedAt,
            exp = issuedAt + 300,
        }, signingKey);
    }

    // The payload of a token signed with the server's key whose exp has not passed; else null.
    public JsonElement? Verify(string token)
    {
        return Jwt.Verify(token, signingKey, DateTimeOffset.UtcNow);
    }

    // The caller of a claims token whose signature and expiry hold and whose user is in the file; else null.
    public Caller ReadClaimsToken(string token)
    {
        return ReadClaimsToken(token, out _);
    }

    // As above; `expired` tells a token whose signature holds but whose exp has passed.
    public Caller ReadClaimsToken(string token, out bool expired)
    {
        expired = false;
        if (VerifySignature(token) is not { } payload)
        {
            return null;
        }
        if (payload.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            expired = true;
            return null;
        }
        var user = config.FindUser(Text(payload, "sub"));
        var jti = Text(payload, "jti");
        if (user is null || string.IsNullOrEmpty(jti))
        {
            return null;
        }
        var claims = new List<string>();
        if (payload.TryGetProperty("claims", out var map) && map.ValueKind == JsonValueKind.Object)
        {
            claims.AddRange(map.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.True).Select(p => p.Name));
        }
        return new Caller(jti, user, Text(payload, "dn"), Text(payload, "idp"), claims);
    }

    // The payload of a token signed with the server's key, whatever its exp (which is a number); else null.
    public JsonElement? VerifySignature(string token)
    {
        return Jwt.Verify(token, signingKey, DateTimeOffset.MinValue);
    }

    public static string Text(JsonElement payload, string name)
    {
        return payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
