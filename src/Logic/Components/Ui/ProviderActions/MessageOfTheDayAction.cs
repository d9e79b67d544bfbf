
/*
 * Non-error user action for a message of the day. Every instance uses the same fixed id and no
 * group, and each records its collective.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
	private const string FixedId = "message-of-the-day";
	public readonly string Collective;
	
	public MessageOfTheDayAction(string collective, string message)
		: base(FixedId, message, null, null, isError: false)
	{
		Collective = collective;
	}

	public override string ToString()
	{
		return $"Message: {Message}";
	}

	public override string Type => "messageOfTheDay";
}
