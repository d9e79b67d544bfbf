using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>Secure-storage keys of on-boarding cookies: a prefix from the CA (so they move with a CA rotation), the user and the device.</summary>
public static class ControllerOnBoarding
{
    public static string GetOnBoardingPrefix(string caCertificate)
    {
        return "onboarding:" + (string.IsNullOrEmpty(caCertificate) ? "" : caCertificate.GetSha256ThumbprintLower()) + ":";
    }

    /// <summary>Null for a provider that names no user before signing in.</summary>
    public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
    {
        return provider switch
        {
            CredentialProvider { Credentials.Username: { Length: > 0 } username } => DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo),
            SamlProvider { Username: { Length: > 0 } username } => DistinguishedOnBoardingCookieKey(caCertificate, username, deviceInfo),
            _ => null
        };
    }

    public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
    {
        return string.IsNullOrEmpty(username) ? null : $"{GetOnBoardingPrefix(caCertificate)}{username}:{deviceInfo?.DeviceId}";
    }
}

public static class ControllerCertificate
{
    /// <summary>The secure-storage name of a user's VPN certificate on a controller.</summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Host}:{controllerUrl.Url.Port}/{distinguishedName}";
    }
}

public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        if (push)
        {
            return invalidInput ? DisplayMessages.PushRejected : DisplayMessages.PushFailed;
        }
        if (fido2)
        {
            return DisplayMessages.Fido2Failed;
        }
        return invalidInput ? DisplayMessages.InvalidOtp : DisplayMessages.OtpFailed;
    }
}
