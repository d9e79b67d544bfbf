namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>The controller's client settings as the UI gets them, and as they are kept between runs.</summary>
public class UiControllerSettingsContract
{
    public ShowOrHide ListEntitlements { get; set; }
    public AttentionLevelSetting AttentionLevel { get; set; }
    public Toggle AutoStart { get; set; }
    public ShowOrHide ShowAddAndRemoveProfiles { get; set; }
    public Toggle SamlAutoSignIn { get; set; }
    public Toggle KeepMeSignedIn { get; set; }
    public ShowOrHide Quit { get; set; }
    public ShowOrHide SignOut { get; set; }
    public ShowOrHide SuspendAndResume { get; set; }
    public ShowOrHide NewUserOnboarding { get; set; }

    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings) => settings == null ? null : new()
    {
        ListEntitlements = settings.ListEntitlements,
        AttentionLevel = settings.AttentionLevel,
        AutoStart = settings.AutoStart,
        ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles,
        SamlAutoSignIn = settings.SamlAutoSignIn,
        KeepMeSignedIn = settings.KeepMeSignedIn,
        Quit = settings.Quit,
        SignOut = settings.SignOut,
        SuspendAndResume = settings.SuspendAndResume,
        NewUserOnboarding = settings.NewUserOnboarding
    };
}
