/*
 * Handles the second-factor step. The default data shows the controller's message and the kind of
 * seed kept in LoginData: push, secret with barcode, or FIDO2. Each input sends the one-time
 * password through the base class. A cancel flag, shared between HandleCancelAsync and the running
 * login call, lets a cancel end the step at the sign-in form.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>Finishes a sign-in that the controller holds back for a second factor.</summary>
public class OnBoardingOtpLoginHandler(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings)
    : ConnectLoginHandler<OnBoardingOtpLoginAction>(actionCenter, loginData, controllerLoginApi, appSettings)
{
    /// <summary>
    /// Set by a cancel and read by the login call through a delegate. It is reset at each new
    /// input.
    /// </summary>
    private bool _canceled;

    /// <summary>
    /// This step always needs the user, so it never signs in on its own.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override Task DefaultActionDataAsync(OnBoardingOtpLoginAction action)
    {
        action.OtpMessage = LoginData.OnBoardingOtpMessage;
        action.Push = LoginData.OnBoardingOtpSeed is PushOtp;
        action.Secret = (LoginData.OnBoardingOtpSeed as SecretOtp)?.Secret;
        action.Barcode = (LoginData.OnBoardingOtpSeed as SecretOtp)?.Barcode;
        action.Fido2 = LoginData.OnBoardingOtpSeed is FIDO2Otp;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(OnBoardingOtpLoginAction action)
    {
        _canceled = false;
        try
        {
            // With a security key, what the user typed is the key's PIN and the key's answer is the one-time password.
            var otp = LoginData.OnBoardingOtpSeed is FIDO2Otp fido2 ? fido2.Respond(LoginData.IdentityProvider.Name, action.Otp) : action.Otp;
            await LoginWithOnBoardingOtpAsync(otp, () => _canceled).ConfigureAwait(false);
            // A cancel that arrived while the call was running sends the flow back to Login
            // instead of LoggingIn.
            await FinishAsync(_canceled ? LoginState.Login : LoginState.LoggingIn).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>Cancelling goes back to the sign-in form.</summary>
    protected override Task HandleCancelAsync(OnBoardingOtpLoginAction action)
    {
        _canceled = true;
        return FinishAsync(LoginState.Login);
    }

    protected override void RemoveErrorMessages(OnBoardingOtpLoginAction action)
    {
    }
}
