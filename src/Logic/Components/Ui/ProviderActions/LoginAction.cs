using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Authenticating is just an alias of the base Processing flag.
/// </summary>
public abstract class LoginAction : ProcessingAction, ILoginAction
{
	public bool GoToLogin { get; private set; }
	
	public bool Authenticating
	{
		get => Processing;
		set => Processing = value;
	}

	/// <summary>
	/// Use this one when *all* results from the Login call should include links.
	/// </summary>
	/// <param name="goToLogin">Actions should point to the login action.</param>
	public async Task SubmitWithLinksAsync(bool goToLogin = false)
	{
		GoToLogin = goToLogin;
		await SubmitWithProcessingAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// PLAP responses take the same path as service responses.
	/// </summary>
	public Task PlapResponseAsync(IConfiguratorManager configurationManager) => ServiceResponseAsync(configurationManager);

	/// <summary>
	/// Subclasses that support service responses must override this, or the call throws.
	/// </summary>
	public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
	{
		// Could be missing full implementation in a provider action
		throw new ProviderNotSupportedException("Identity provider is not supported");
	}
}
