using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts;

/// <summary>The tokens a request carries: base64 JSON in a bearer header, or JSON-RPC parameters to a gateway.</summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    public string EntitlementToken { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
