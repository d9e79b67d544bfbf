namespace Shared.Client.Tokens.Contracts;

/// <summary>The tokens a request carries: base64 JSON in a bearer header, or JSON-RPC parameters to a gateway.</summary>
public class AuthTokenContract
{
    public string ClaimsToken { get; set; }
    public string UntrustedClaimsToken { get; set; }
}
