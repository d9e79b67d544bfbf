/*
 * On a service response, copies the username and a Clone() of the secure password from the
 * configuration manager, forces RememberMe on and UseStoredCredentials off, then submits; missing
 * credentials leave both null.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
	public string Username { get; set; }
	public SecureBytes Password { get; set; }

	public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
	{
		var credentials = configurationManager.GetCredentials();
		Username = credentials?.Username;
		Password = credentials?.SecurePassword?.Clone();
		RememberMe = true;
		UseStoredCredentials = false;
		await SubmitAsync();
	}
}
