/*
 * Plain, non-error user action carrying only a message and group, reported as type displayMessage;
 * ToString shows just the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction : UserAction
{
	public DisplayMessageAction(string id, string message, string groupId)
		: base(id, message, null, groupId, isError: false)
	{
	}

	public override string ToString()
	{
		return $"Message: {Message}";
	}

	public override string Type => "displayMessage";
}
