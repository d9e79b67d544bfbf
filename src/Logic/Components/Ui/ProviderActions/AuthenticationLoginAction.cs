/*
 * Shared base for login actions that authenticate, adding remember-me, stored-credential and
 * auto-login flags to LoginAction.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
{
	public bool RememberMe { get; set; }
	public bool UseStoredCredentials { get; set; }
	public bool AutoLoginOngoing { get; set; }

	protected AuthenticationLoginAction()
	{
	}
}
