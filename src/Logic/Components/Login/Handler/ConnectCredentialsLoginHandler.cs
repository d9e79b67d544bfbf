/*
 * Signs in with a username and password. The default data prefills the form from the profile's
 * stored credentials or the provider's last ones. Each input builds the provider's credentials,
 * signs in through the base class, and then stores or removes the credentials according to
 * RememberMe. StoredCredentials reads the secure storage again on every access.
 */
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Signs in with a username and password; credentials remembered for the profile in the secure storage sign in
/// again without asking, also after a restart, and a wrong answer is shown on the form for another try.
/// </summary>
public class ConnectCredentialsLoginHandler(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings,
    ISecureStorage secureStorage, string profileId)
    : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, loginData, controllerLoginApi, appSettings)
{
    private CredentialProvider Provider => (CredentialProvider)LoginData.IdentityProvider;

    private Credentials StoredCredentials => secureStorage.FetchCredentials(profileId);

    /// <summary>
    /// Auto-login needs a stored password. A stored username alone leads to the form.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && StoredCredentials?.SecurePassword != null;

    protected override Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        var stored = StoredCredentials;
        action.Username = stored?.Username ?? Provider.Credentials?.Username;
        // RememberMe stays ticked while anything is stored for the profile, even an entry without
        // a password.
        action.RememberMe = stored != null || Provider.RememberMe;
        action.UseStoredCredentials = stored?.SecurePassword != null;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        // An empty password with UseStoredCredentials reuses the stored entry. Otherwise the typed
        // bytes are decoded as UTF-8, and a null password stays null.
        Provider.Credentials = action.UseStoredCredentials && action.Password == null
            ? StoredCredentials
            : new Credentials(action.Username, action.Password == null ? null : Encoding.UTF8.GetString(action.Password.ToArray()));
        Provider.RememberMe = action.RememberMe;
        try
        {
            await LoginAndFinishAsync().ConfigureAwait(false);
            // Storage is changed only once LoginAndFinishAsync returns without throwing. A failure
            // leaves whatever was stored before.
            if (action.RememberMe)
            {
                secureStorage.StoreCredentials(Provider.Credentials, profileId);
            }
            else
            {
                secureStorage.RemoveCredentials(profileId);
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // After a failure the stored password is no longer offered, so the next try uses what
            // is typed.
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
