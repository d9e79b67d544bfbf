using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login;

/// <summary>One session's sign-in: where, with which provider, and what the sign-in brought for the user.</summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }
    public IdentityProvider IdentityProvider { get; set; }
    public List<IConsumable> Consumables { get; } = new();
    public Toggle? ForceKeepMeSignedIn { get; set; }
    public IOtpSeed OnBoardingOtpSeed { get; set; }
    public string OnBoardingOtpMessage { get; set; }
}

/// <summary>The wording of sign-in failures for one kind of provider.</summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; init; } = DisplayMessages.AuthenticationFailed;
}
