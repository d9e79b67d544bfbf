using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Factory;

/// <summary>Makes the login logic of one session.</summary>
public class LoginLogicFactory(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi, AppSettings appSettings,
    Func<List<SecureCertificate>> certificates, ISecureStorage secureStorage, string profileId)
{
    /// <summary>An SSO client signs in through the same handlers; its provider is the collective's SAML provider.</summary>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso) =>
        new(loginData, actionCenter, controllerLoginApi, appSettings, shouldAutoLogin, certificates, secureStorage, profileId);
}
