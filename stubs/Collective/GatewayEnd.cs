// Part of the stand-in for the collective's servers: a site's gateway, the end of the VPN tunnels. It listens
// for TLS 1.2 on 127.0.0.1, keeps only clients whose certificate the collective's CA signed, and answers
// their JSON-RPC requests (login, update-tokens, unreachable-sites) with real token checks.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Collective;

/// <summary>
/// Accepts connections on the configured loopback port and reads back the actual port into Port,
/// which matters when the configured port is 0. Each connection gets a TLS handshake that admits
/// any client certificate, then is dropped and counted in RejectedTunnels unless the certificate
/// chains to the given roots. Accepted tunnels are kept in a concurrent set, sent a fixed opening
/// frame, and have their JSON-RPC requests answered by Handle, which requires a login before the
/// other methods. A claims-token id is rejected when it is in the shared logged-out set or passed
/// to RevokeToken, and an entitlement-token id only in the latter case.
/// </summary>
public sealed class GatewayEnd : IDisposable
{
    private static readonly string[] Messages =
    [
        "No session", "Server error", "Invalid message", "Claims token invalid", "Entitlement token invalid", "Claims token expired",
        "Entitlement token expired", "Entitlement token revoked", "Claims token revoked", "Untrusted claims token invalid",
    ];

    private readonly TcpListener listener;
    private readonly TokenIssuer tokens;
    private readonly ConcurrentDictionary<string, byte> loggedOut;
    private readonly X509Certificate2 certificate;
    private readonly X509Certificate2[] roots;
    private readonly ConcurrentDictionary<GatewaySession, byte> tunnels = new();
    private readonly ConcurrentDictionary<string, byte> revoked = new();
    private int rejected;

    internal GatewayEnd(GatewayConfig gateway, string siteName, TokenIssuer tokens, ConcurrentDictionary<string, byte> loggedOut,
        X509Certificate2 certificate, X509Certificate2[] roots)
    {
        (Name, SiteName, this.tokens, this.loggedOut, this.certificate, this.roots) = (gateway.Name, siteName, tokens, loggedOut, certificate, roots);
        listener = new TcpListener(IPAddress.Loopback, gateway.Port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public string Name { get; }
    public string SiteName { get; }
    public int Port { get; }
    public int Tunnels => tunnels.Keys.Count(t => !t.Closed);
    public int RejectedTunnels => rejected;
    public IReadOnlyList<GatewaySession> Sessions => tunnels.Keys.Where(t => t.LoggedIn && !t.Closed).ToList();

    public async Task<GatewaySession> WaitForSessionAsync(Func<GatewaySession, bool> condition = null, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        GatewaySession session;
        while ((session = Sessions.FirstOrDefault(condition ?? (_ => true))) is null)
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"No matching session on gateway {Name}");
            }
            await Task.Delay(50);
        }
        return session;
    }

    // Marks a claims- or entitlement-token id revoked on this gateway.
    public void RevokeToken(string jti)
    {
        revoked.TryAdd(jti, 0);
    }

    public void Dispose()
    {
        listener.Stop();
        foreach (var tunnel in tunnels.Keys)
        {
            tunnel.Drop();
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = RunTunnelAsync(new SslStream(new NetworkStream(socket, true)));
        }
    }

    private async Task RunTunnelAsync(SslStream stream)
    {
        var tunnel = new GatewaySession(stream);
        try
        {
            // Any certificate passes the handshake; one that does not chain to the CA closes the tunnel at once.
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls12,
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
            });
            if (!Trusted(stream.RemoteCertificate))
            {
                Interlocked.Increment(ref rejected);
                return;
            }
            tunnels[tunnel] = 0;
            await tunnel.WriteAsync([[0xFA, 0x00, 0, 0]]);
            await tunnel.ReadAsync(message => OnMessageAsync(tunnel, message));
        }
        catch (Exception e) when (e is IOException or AuthenticationException or ObjectDisposedException or InvalidDataException)
        {
        }
        finally
        {
            tunnels.TryRemove(tunnel, out _);
            tunnel.Drop();
        }
    }

    private bool Trusted(X509Certificate remote)
    {
        if (remote is null)
        {
            return false;
        }
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(roots);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        using var presented = X509CertificateLoader.LoadCertificate(remote.GetRawCertData());
        return chain.Build(presented);
    }

    // Responses go to the waiting call, requests get a response, notifications are ignored.
    private async Task OnMessageAsync(GatewaySession tunnel, JsonObject message)
    {
        if (!message.ContainsKey("method"))
        {
            tunnel.Complete(message);
        }
        else if (message.ContainsKey("id"))
        {
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]?.DeepClone() };
            try
            {
                reply["result"] = Handle(tunnel, message["method"]?.ToString(), message["params"] as JsonObject);
            }
            catch (Exception e)
            {
                var code = (e as GatewayCallException)?.Code ?? 1;
                reply["error"] = new JsonObject { ["code"] = code, ["message"] = code == 1 ? $"{Messages[1]}: {e.Message}" : e.Message };
            }
            await tunnel.SendAsync(reply);
        }
    }

    private bool Handle(GatewaySession tunnel, string method, JsonObject parameters)
    {
        if (method is not ("login" or "update-tokens" or "unreachable-sites") || parameters is null)
        {
            throw Error(2);
        }
        var login = method == "login";
        if (!login && !tunnel.LoggedIn)
        {
            throw Error(0);
        }
        if (method == "unreachable-sites")
        {
            tunnel.UnreachableSites = parameters["sites"] is JsonArray sites ? sites.Select(s => s?.ToString()).ToList() : [];
            return true;
        }
        string claimsToken = Text(parameters, "claimsToken"), entitlementToken = Text(parameters, "entitlementToken");
        var untrusted = Text(parameters, "untrustedClaimsToken");
        var caller = login || claimsToken is not null ? CheckClaimsToken(claimsToken) : null;
        var user = caller?.User.Username ?? tunnel.User;
        var entitlementId = login || entitlementToken is not null ? CheckEntitlementToken(entitlementToken, user) : null;
        var deviceClaims = untrusted is null ? null : DeviceClaims(untrusted);
        tunnel.User = user;
        tunnel.ClaimsTokenId = caller?.Jti ?? tunnel.ClaimsTokenId;
        tunnel.EntitlementTokenId = entitlementId ?? tunnel.EntitlementTokenId;
        tunnel.DeviceClaims = login ? deviceClaims : deviceClaims ?? tunnel.DeviceClaims;
        tunnel.LoggedIn = true;
        if (login)
        {
            tunnel.Logins++;
        }
        else
        {
            tunnel.TokenUpdates++;
        }
        return true;
    }

    private Caller CheckClaimsToken(string token)
    {
        var caller = tokens.ReadClaimsToken(token, out var expired) ?? throw Error(expired ? 5 : 3);
        return loggedOut.ContainsKey(caller.Jti) || revoked.ContainsKey(caller.Jti) ? throw Error(8) : caller;
    }

    // The token's id when it is signed, unexpired, for this gateway's site and for the user, and not revoked.
    private string CheckEntitlementToken(string token, string user)
    {
        var payload = tokens.VerifySignature(token) ?? throw Error(4);
        if (payload.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw Error(6);
        }
        var site = payload.TryGetProperty("site", out var value) && value.ValueKind == JsonValueKind.Object ? TokenIssuer.Text(value, "name") : null;
        var jti = TokenIssuer.Text(payload, "jti");
        if (site != SiteName || TokenIssuer.Text(payload, "sub") != user || jti is null)
        {
            throw Error(4);
        }
        return revoked.ContainsKey(jti) ? throw Error(7) : jti;
    }

    // The JSON text of an untrusted claims token, which is base64url without padding of a JSON object.
    private static string DeviceClaims(string token)
    {
        try
        {
            var json = Base64Url.DecodeFromChars(token);
            return !token.Contains('=') && JsonNode.Parse(json) is JsonObject ? Encoding.UTF8.GetString(json) : throw Error(9);
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            throw Error(9);
        }
    }

    // A string parameter; null when absent or null, "" (which fails every check) when not a string.
    private static string Text(JsonObject parameters, string name)
    {
        var value = parameters[name];
        return value is null ? null : value.GetValueKind() == JsonValueKind.String ? value.ToString() : "";
    }

    private static GatewayCallException Error(int code)
    {
        return new GatewayCallException(code, Messages[code]);
    }
}
