/*
 * Holds the data that crosses the control channel: a result-or-error wrapper for asynchronous
 * requests, the unreachable-sites request written with lowercase JSON names, and the messages a
 * gateway sends the client. Every remedy shares one abstract base that implements IConsumable; the
 * four kinds add no members, so which question the user gets is told only by the concrete class.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Result is stored even when an error is given, and Error defaults to null, so a non-null Error is
/// the only failure sign this type carries.
/// </summary>
public class AsyncRequestResult<T>(T result, Exception? error = null)
{
    public T Result { get; } = result;
    public Exception? Error { get; } = error;
}

/// <summary>A request to a gateway; it carries the API version of the site.</summary>
public interface IGatewayContract
{
    int Version { get; set; }
}

public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")]
    public IEnumerable<string>? Sites { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}

public class GatewayConfigRelay(List<Gateway.Types.Gateway> gateways)
{
    public List<Gateway.Types.Gateway> Gateways { get; } = gateways;
}

/// <summary>A gateway's remedy: something the user is to be shown or asked, alone or as one of a group.</summary>
public abstract class Remedy(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId) : IConsumable
{
    public string Message { get; } = message;
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string? GroupId { get; } = groupId;
}

/// <summary>
/// Passes null to the base, so RemedyProperties is always null for a plain message, while the other
/// three kinds take theirs from the caller.
/// </summary>
public class RemedyDisplayMessage(string message, string actionIdentifier, string? groupId)
    : Remedy(message, null, actionIdentifier, groupId);

public class RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
    : Remedy(message, remedyProperties, actionIdentifier, groupId);

public class RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
    : Remedy(message, remedyProperties, actionIdentifier, groupId);

public class RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string? groupId)
    : Remedy(message, remedyProperties, actionIdentifier, groupId);

public class TokenRenewal(string id, int timeLeft)
{
    public string Id { get; } = id;
    public int TimeLeft { get; } = timeLeft;
}

public class TokenRevocation(string id, string reason, int timeLeft)
{
    public string Id { get; } = id;
    public string Reason { get; } = reason;
    public int TimeLeft { get; } = timeLeft;
}

public class SessionRemoved(string reason)
{
    public string Reason { get; } = reason;
}
