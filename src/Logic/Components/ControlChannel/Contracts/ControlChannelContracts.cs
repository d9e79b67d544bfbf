using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<Gateway.Types.Gateway> Gateways { get; set; }
}

public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("actions")]
    public List<OneOfActionContract> Actions { get; set; }
}

/// <summary>
/// One action of a one-of group; which of the other fields are set depends on Type.
/// </summary>
public class OneOfActionContract
{
    /// <summary>"display-message", "otp-authentication", "password-authentication" or "reason".</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; }

    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; }
}

public class DisplayMessageContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; }
}

/// <summary>
/// A display message plus what an authenticating remedy needs.
/// </summary>
public class RemedyContract : DisplayMessageContract
{
    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
}

public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    /// <summary>Seconds.</summary>
    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}

/// <summary>
/// A revocation also carries the seconds left and a reason.
/// </summary>
public class TokenRevocationContract : TokenRenewalNotificationContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; }
}

public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; }
}

/// <summary>One application a gateway publishes, as it sends it.</summary>
public class AppContract
{
    /// <summary>
    /// JsonExtensionData gathers every property of the app object, so no field is fixed here and
    /// unknown ones are kept.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Properties { get; set; }
}

public class AppsContract
{
    /// <summary>
    /// Carries no JsonPropertyName, unlike the other contracts; its wire name follows the
    /// serializer's options.
    /// </summary>
    public Dictionary<string, AppContract> Apps { get; set; }
}

public class SendLogsContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }
}
