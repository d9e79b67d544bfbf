/*
 * Defines the request and response bodies exchanged with the controller: sign-in requests per
 * identity-provider type, the authentication and authorization responses, the OTP set-up and
 * verification bodies, certificate and device-script transfers, and the decoded payload of the
 * verified-DNS-name JWT. Sign-in and OTP requests are base classes whose subclasses add
 * provider-specific fields, so one request shape serves several providers. Most list properties
 * start as empty lists, so a response that omits them leaves an empty list rather than null.
 */
using System.Text.Json.Serialization;
using Shared.Client.App;

namespace Shared.Client.Logic.Components.Controller.Contracts;

// The controller's REST contracts. Names go on the wire in camelCase.

public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>"Credentials", "Saml" or "Certificate".</summary>
    public string Type { get; set; }
    public string RedirectUrl { get; set; }
}

/// <summary>A sign-in request; each identity provider adds its own fields in a subclass.</summary>
public class LoginContract
{
    public string ProviderName { get; set; }
    public string DeviceId { get; set; }
    public string Hostname { get; set; }
    public string OnBoardingCookie { get; set; }
    public OnBoardingOtp Otp { get; set; }
}

public class CredentialsLoginContract : LoginContract
{
    public string Username { get; set; }
    public string Password { get; set; }
}

public class CertificateLoginContract : LoginContract
{
    public SignedData SignedData { get; set; }
}

public class SamlLoginContract : LoginContract
{
    public string SamlResponse { get; set; }
}

public class OnBoardingOtp
{
    public string Otp { get; set; }
    public string State { get; set; }
}

public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();
    /// <summary>
    /// Kept as raw JWT strings; VerifiedDnsNamesContract below is the shape of their payload.
    /// </summary>
    public List<string> VerifiedDnsNamesJwts { get; set; } = new();
    public string OnBoardingCookie { get; set; }
    public List<string> DnsServers { get; set; } = new();
    public List<string> DnsSearchDomains { get; set; } = new();
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    /// <summary>
    /// PostAuthenticationResponse carries this same contract onward after a sign-in.
    /// </summary>
    public PasswordWarningContract PasswordWarning { get; set; }
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = new();
    /// <summary>
    /// Kept as untyped objects, so this contract gives no shape to the rules' fields.
    /// </summary>
    public List<object> RingfenceRules { get; set; }
    public string ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings ClientSettings { get; set; }
    public ProfileSettingsContract ProfileSettings { get; set; }
    public string HelpUrl { get; set; }
    public string ClaimsToken { get; set; }
    public string MessageOfTheDay { get; set; }
    public string ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
}

public class OtpInitializeRequestContract
{
    public string UserPassword { get; set; }
    public string ProviderId { get; set; }
}

public class OtpInitializationResponseContract
{
    public string Type { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpAuthUrl { get; set; }
    public string InputType { get; set; }
    public string ResponseMessage { get; set; }
    public string State { get; set; }
    public int Timeout { get; set; }
    public bool SendPassword { get; set; }
    public string Challenge { get; set; }
    public bool IsRegistrationFlow { get; set; }
}

public class OtpContract
{
    public string ClaimSuffix { get; set; }
    public string Otp { get; set; }
    /// <summary>
    /// A Guid here, but typed as a string in OtpInitializeRequestContract and
    /// EnterPasswordContract.
    /// </summary>
    public Guid ProviderId { get; set; }
}

/// <summary>
/// Adds a State string to the OTP request, the same field OnBoardingOtp pairs with its code.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    public string State { get; set; }
}

public class EnterPasswordContract
{
    public string ClaimSuffix { get; set; }
    public string SamlResponse { get; set; }
    public string IdToken { get; set; }
    public SignedData SignedData { get; set; }
    public string Password { get; set; }
    public string ProviderId { get; set; }
}

/// <summary>Data signed with the user's certificate, proving its possession.</summary>
public class SignedData
{
    public string Data { get; set; }
    public string Signature { get; set; }
    public string Certificate { get; set; }
}

public class PublicKeyContract
{
    public string PublicKey { get; set; }
}

public class CertificateContract
{
    public string Certificate { get; set; }
}

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = new();
}

public class DeviceScriptFileContract
{
    public string Name { get; set; }
    public string Content { get; set; }
}

public class DeviceScriptChecksumContract
{
    public string Name { get; set; }
    public string Checksum { get; set; }

    /// <summary>
    /// Joins name and checksum with a colon, e.g. Name "check" and Checksum "abc" print as
    /// "check:abc".
    /// </summary>
    public override string ToString() => $"{Name}:{Checksum}";
}

public class OnDemandClaimContract
{
    public string Name { get; set; }
    /// <summary>"runScript" for a claim computed by a device script.</summary>
    public string Command { get; set; }
    public List<string> Args { get; set; }

    /// <summary>
    /// Args are left out, so two claims that differ only by their arguments print the same, e.g.
    /// "host:runScript".
    /// </summary>
    public override string ToString() => $"{Name}:{Command}";
}

public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }

    /// <summary>The profile links the collective configures.</summary>
    public List<string> Profiles { get; set; } = new();

    /// <summary>
    /// Profiles is left out, so only the two flags show, e.g. "ControlledByAdmin: True, Force:
    /// False".
    /// </summary>
    public override string ToString() => $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}";
}

public class PasswordWarningContract
{
    public string Message { get; set; }
    public DateTime Expires { get; set; }
}

/// <summary>The payload of a JWT that vouches for the controller's host names.</summary>
public class VerifiedDnsNamesContract
{
    /// <summary>
    /// Maps the property to the standard JWT expiry claim name rather than the camelCase property
    /// name.
    /// </summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Recomputed on each read from Unix seconds to UTC, e.g. ExpiresAt 60 gives 1970-01-01
    /// 00:01:00 UTC; a value outside DateTimeOffset's range makes FromUnixTimeSeconds throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public DateTime Expiration => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;
    public List<string> Names { get; set; } = new();
    public List<string> Hashes { get; set; } = new();
}
