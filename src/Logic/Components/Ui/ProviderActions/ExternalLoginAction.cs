/*
 * Login action state for an external provider: a progress flag, username, provider, user-switch
 * flag and optional app instance id.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ExternalLoginAction : AuthenticationLoginAction
{
	public bool LoginInProgress { get; set; }
	public string Username { get; set; }
	public new string Provider { get; set; }
	public bool SwitchUser { get; set; }
	public Guid? LiveAppInstance { get; set; }
}
