using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>A login step that signs in at the controller through the login API.</summary>
public abstract class ConnectLoginHandler<T>(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings)
    : LoginHandler<T>(actionCenter) where T : class, ILoginAction, new()
{
    protected AppSettings AppSettings { get; } = appSettings;
    protected LoginData LoginData { get; } = loginData;

    protected Task<ProviderNameObject> FetchProviderDetailsAsync() => controllerLoginApi.GetProviderDetailsAsync(LoginData.IdentityProvider.Name);

    /// <summary>Claims token, entitlements and VPN certificate.</summary>
    protected Task LoginAsync() => controllerLoginApi.LoginAsync(LoginData, new AuthenticationDisplayMessages());

    protected IOtpSeed InitializeOnBoardingOtpSeed() => controllerLoginApi.InitializeOnBoardingOtpSeed();

    protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled) => controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);
}
