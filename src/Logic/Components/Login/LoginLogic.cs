using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Drives the sign-in of a session from the main loop: the login step of the identity provider (tried
/// without asking when auto-login is allowed), then the second factor when the controller asks for one.
/// A step that waits for the user does not hold up the loop.
/// </summary>
public class LoginLogic(LoginData loginData, IActionCenter actionCenter, IControllerLoginApi controllerLoginApi, AppSettings appSettings,
    Func<bool> shouldAutoLogin, Func<List<SecureCertificate>> certificates, ISecureStorage secureStorage, string profileId) : IAsyncDisposable
{
    private ILoginHandler _handler;
    private Task<LoginHandlerResult> _pending;

    /// <summary>True once the user is signed in. Auto-login is not tried after a sign-out that removed the credentials.</summary>
    public async Task<bool> ProcessAsync(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        if (_handler == null)
        {
            _handler = CreateHandler();
            var (success, result) = (false, (LoginHandlerResult)null);
            try
            {
                (success, result) = await _handler.AutoLoginAsync(shouldAutoLogin() && !removeCredentials).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                // An auto-login that could not reach the controller shows the sign-in with the error.
                result = new LoginHandlerResult(LoginState.Login, e.ErrorMessage);
            }
            if (success && result.LoginState == LoginState.LoggingIn)
            {
                return true;
            }
            _pending = success ? Task.FromResult(result) : _handler.StartAsync(result?.ErrorMessage ?? logoutErrorMessage, logoutErrorMessage);
            return false;
        }

        if (!_pending.IsCompleted)
        {
            return false;
        }

        var loginResult = await _pending.ConfigureAwait(false);
        switch (loginResult.LoginState)
        {
            case LoginState.LoggingIn:
                return true;
            case LoginState.NeedsProcessing:
                _pending = _handler.ProcessAsync();
                return false;
            case LoginState.OnBoardingOtp:
                await _handler.DisposeAsync().ConfigureAwait(false);
                _handler = new OnBoardingOtpLoginHandler(actionCenter, loginData, controllerLoginApi, appSettings);
                _pending = _handler.StartAsync();
                return false;
            default:
                // Cancelled or sent back: the sign-in starts over.
                await _handler.DisposeAsync().ConfigureAwait(false);
                _handler = CreateHandler();
                _pending = _handler.StartAsync(loginResult.ErrorMessage);
                return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_handler != null)
        {
            await _handler.DisposeAsync().ConfigureAwait(false);
        }
    }

    private ILoginHandler CreateHandler() => loginData.IdentityProvider switch
    {
        CredentialProvider => new ConnectCredentialsLoginHandler(actionCenter, loginData, controllerLoginApi, appSettings, secureStorage, profileId),
        CertificateProvider => new ConnectCertificateLoginHandler(actionCenter, loginData, controllerLoginApi, appSettings, certificates),
        SamlProvider => new ConnectSamlLoginHandler(actionCenter, loginData, controllerLoginApi, appSettings, new ProviderHandlerFactory(actionCenter)),
        _ => throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider)
    };
}
