using System.Text;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Signs in with a username and password; remembered credentials sign in again without asking, and a wrong
/// answer is shown on the form for another try.
/// </summary>
public class ConnectCredentialsLoginHandler(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings)
    : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, loginData, controllerLoginApi, appSettings)
{
    private CredentialProvider Provider => (CredentialProvider)LoginData.IdentityProvider;

    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && Provider.RememberMe && Provider.Credentials?.SecurePassword != null;

    protected override Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        action.Username = Provider.Credentials?.Username;
        action.RememberMe = Provider.RememberMe;
        action.UseStoredCredentials = Provider.RememberMe && Provider.Credentials?.SecurePassword != null;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        if (!action.UseStoredCredentials || action.Password != null)
        {
            Provider.Credentials = new Credentials(action.Username, action.Password == null ? null : Encoding.UTF8.GetString(action.Password.ToArray()));
        }
        Provider.RememberMe = action.RememberMe;
        try
        {
            await LoginAndFinishAsync().ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            action.UseStoredCredentials = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>Cancelling, also of an auto-login, leaves the form to fill in.</summary>
    protected override Task HandleCancelAsync(CredentialsLoginAction action)
    {
        action.AutoLoginOngoing = false;
        return RequestNewInputAsync(action);
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
    }
}
