using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A one-time password that a gateway or a renewed sign-in asks for: a code (with the secret to enrol when
/// there is none yet) or the approval of a push notification.
/// </summary>
public class OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId)
    : ProcessingAction(id, message, null, groupId, isError: false)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Secret { get; set; }
    public bool Push { get; set; }
    public bool Fido2 { get; set; }
    public string Otp { get; set; }
}

/// <summary>A gateway asks the user why access is needed.</summary>
public class ReasonAction(string id, string message, RemedyProperties remedyProperties, string groupId)
    : ProcessingAction(id, message, null, groupId, isError: false)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Reason { get; set; }
}
