namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The second factor of an on-boarding: a code from the authenticator app (with its secret and barcode when
/// it is to be enrolled), or the approval of a push notification.
/// </summary>
public class OnBoardingOtpLoginAction : OnboardingLoginAction
{
    public string OtpMessage { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public bool Push { get; set; }
    public bool Fido2 { get; set; }
    public string Otp { get; set; }
}
