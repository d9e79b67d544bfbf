/*
 * Non-error prompt for a password handled externally, carrying remedy properties and a name, both
 * set once in the constructor and read-only afterwards.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction : UserAction
{
	public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string name, string groupId)
		: base(id, message, null, groupId, isError: false)
	{
		RemedyProperties = remedyProperties;
		Name = name;
	}

	public RemedyProperties RemedyProperties { get; }
	public string Name { get; }

	public override string Type => "enterPasswordExternal";
}
