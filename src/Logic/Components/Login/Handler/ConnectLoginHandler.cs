using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>A login step that signs in at the controller through the login API.</summary>
public abstract class ConnectLoginHandler<T>(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings)
    : LoginHandler<T>(actionCenter) where T : class, ILoginAction, new()
{
    protected AppSettings AppSettings { get; } = appSettings;
    protected LoginData LoginData { get; } = loginData;

    protected Task<ProviderNameObject> FetchProviderDetailsAsync()
    {
        ConnectController();
        return controllerLoginApi.GetProviderDetailsAsync(LoginData.IdentityProvider.Name);
    }

    /// <summary>Claims token, entitlements and VPN certificate; a sign-in that fails leaves nothing it queued for the next.</summary>
    protected async Task LoginAsync()
    {
        ConnectController();
        var queued = LoginData.Consumables.Count;
        try
        {
            await controllerLoginApi.LoginAsync(LoginData, new AuthenticationDisplayMessages()).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OnBoardingOtpException)
        {
            LoginData.Consumables.RemoveRange(queued, LoginData.Consumables.Count - queued);
            throw;
        }
    }

    /// <summary>A sign-out lets go of the controller; the next sign-in connects to it again, with the CA stored for it.</summary>
    private void ConnectController()
    {
        if (!controllerLoginApi.IsControllerInitialized())
        {
            controllerLoginApi.InitializeController(LoginData.ControllerUrl, null, LoginData.IdentityProvider.Name, null, out _, out _, out _);
        }
    }

    /// <summary>Signs in and finishes the step; a second factor the controller asks for leads to the on-boarding step.</summary>
    protected async Task<LoginState> LoginAndFinishAsync()
    {
        var state = LoginState.LoggingIn;
        try
        {
            await LoginAsync().ConfigureAwait(false);
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            state = LoginState.OnBoardingOtp;
        }
        await FinishAsync(state).ConfigureAwait(false);
        return state;
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed() => controllerLoginApi.InitializeOnBoardingOtpSeed();

    protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled) => controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);
}
