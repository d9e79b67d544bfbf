namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>The user confirms a profile configuration the controller pushed.</summary>
public class ProfileConfigurationUpdateAction() : UserAction("profile-configuration-update", null, null, null, isError: false);

/// <summary>An application shortcut could not be launched.</summary>
public class UnsupportedShortcutAction(string source) : UserAction(null, source, null, null, isError: true);
