/*
 * Client options set by the controller, each fixing whether a feature is shown, whether it is
 * toggled, or the attention level. All are fixed at initialization except NewUserOnboarding, which
 * can be assigned later. ToString prints every option as name and value.
 */
namespace Shared.Client.App;

public class ControllerDefinedClientSettings
{
    public ShowOrHide ListEntitlements { get; init; }
    public AttentionLevelSetting AttentionLevel { get; init; }
    public Toggle AutoStart { get; init; }
    public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
    public Toggle SamlAutoSignIn { get; init; }
    public Toggle KeepMeSignedIn { get; init; }
    public ShowOrHide Quit { get; init; }
    public ShowOrHide SignOut { get; init; }
    public ShowOrHide SuspendAndResume { get; init; }
    /// <summary>
    /// Has a public setter, unlike the other options.
    /// </summary>
    public ShowOrHide NewUserOnboarding { get; set; }

    public override string ToString()
    {
        return $"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, {nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, {nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
    }
}
