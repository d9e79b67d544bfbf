using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

/// <summary>What a login step leads to; NeedsProcessing means the step is to be processed again.</summary>
public enum LoginState
{
    Login,
    NeedsProcessing,
    Setup,
    LoggingIn,
    OnBoardingOtp
}

/// <summary>One step of the sign-in, driven by the login logic.</summary>
public interface ILoginHandler : IAsyncDisposable
{
    Task<(bool success, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin);
    Task<LoginHandlerResult> StartAsync();
    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
    Task<LoginHandlerResult> ProcessAsync();
}
