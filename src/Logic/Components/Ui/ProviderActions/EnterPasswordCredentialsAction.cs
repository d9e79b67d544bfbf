/*
 * Non-error prompt for a credentials password, holding remedy properties and a settable Password.
 * ToString masks it: Password "secret" prints as "***", and a null or empty one prints as nothing.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
	public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
		: base(id, message, null, groupId, isError: false)
	{
		RemedyProperties = remedyProperties;
	}

	public RemedyProperties RemedyProperties { get; }
	public string Password { get; set; }

	public override string ToString()
	{
		return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
	}

	public override string Type => "enterPasswordCredentials";
}
