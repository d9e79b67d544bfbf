// Part of the stand-in for the collective's servers: the request bodies the controller reads
// (camelCase on the wire, read case-insensitively).
namespace Collective;

internal sealed class BearerContract
{
    public string ClaimsToken { get; set; }
    public string UntrustedClaimsToken { get; set; }
}

internal sealed class LoginContract
{
    public string ProviderName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string SamlResponse { get; set; }
    public string DeviceId { get; set; }
    public string Hostname { get; set; }
    public string OnBoardingCookie { get; set; }
    public OtpContract Otp { get; set; }
    public SignedDataContract SignedData { get; set; }
}

// Data (text) signed with the key of a certificate: the signature and the certificate (DER) in base64.
internal sealed class SignedDataContract
{
    public string Data { get; set; }
    public string Signature { get; set; }
    public string Certificate { get; set; }
}

internal sealed class OtpContract
{
    public string Otp { get; set; }
    public string State { get; set; }
}

internal sealed class OtpInitializeContract
{
    public string UserPassword { get; set; }
    public string ProviderId { get; set; }
}

internal sealed class OtpCheckContract
{
    public string ClaimSuffix { get; set; }
    public string Otp { get; set; }
    public string ProviderId { get; set; }
    public string State { get; set; }
}

internal sealed class EnterPasswordContract
{
    public string ClaimSuffix { get; set; }
    public string SamlResponse { get; set; }
    public string IdToken { get; set; }
    public SignedDataContract SignedData { get; set; }
    public string Password { get; set; }
    public string ProviderId { get; set; }
}

internal sealed class CsrContract
{
    public string PublicKey { get; set; }
}
