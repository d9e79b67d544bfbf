namespace Shared.Client.Resources;

/// <summary>The messages the user is shown.</summary>
public static class DisplayMessages
{
    public const string ApiIncompatibleError = "This client is not compatible with the controller. Please update the client.";
    public const string CertificateFailed = "The certificate could not be verified.";
    public const string CertificatePinError = "The PIN does not unlock the certificate.";
    public const string ControllerConnectionError = "The controller cannot be reached.";
    public const string InternalError = "An internal error occurred. Please try again.";
    public const string InvalidCertificateError = "The controller's certificate is not trusted.";
    public const string InvalidClaimsToken = "The sign-in could not be completed: invalid claims token.";
    public const string InvalidIdentityProvider = "The identity provider was not found on the controller.";
    public const string InvalidPassword = "The password is not correct.";
    public const string LicenseError = "The user license limit has been reached. Please contact your administrator.";
    public const string LoginFailed = "The sign-in failed.";
    public const string NoEntitlementToken = "You are not entitled to any site.";
    public const string NotAController = "The address is not a controller.";
    public const string OnBoardingFailedError = "On-boarding this device failed.";
    public const string PleaseContactYourAdministrator = "Please contact your administrator.";
    public const string SamlFailed = "The single sign-on failed.";
    public const string InvalidOtp = "The one-time password is not correct.";
    public const string OtpFailed = "The one-time password could not be verified.";
    public const string PushRejected = "The push notification was rejected or timed out.";
    public const string PushFailed = "The push notification could not be verified.";
    public const string Fido2Failed = "The security key could not be verified.";
    public const string AuthenticationFailed = "The username or password is not correct.";
}
