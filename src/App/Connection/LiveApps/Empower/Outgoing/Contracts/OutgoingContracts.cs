/*
 * SetModelContract.From reads one snapshot of what the UI shows out of StatusProvider, its
 * SetupLogic, AppSettings and handlers. ActionContract.From turns each pending action into its id,
 * type, texts and a details object chosen by the action's type. System.Text.Json writes each
 * property under its JsonPropertyName, and the anonymous objects under their member names.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>What the UI shows: the connection, the profiles, the pending sign-in form and user actions, the sites, the settings and the update.</summary>
public class SetModelContract
{
    /// <summary>
    /// The status enum is sent as its name via ToString, not as a number.
    /// </summary>
    [JsonPropertyName("connectionStatus")] public string ConnectionStatus { get; init; }
    [JsonPropertyName("suspended")] public bool Suspended { get; init; }
    [JsonPropertyName("shouldAutoLogin")] public bool ShouldAutoLogin { get; init; }
    [JsonPropertyName("profileSelectionOngoing")] public bool ProfileSelectionOngoing { get; init; }
    [JsonPropertyName("currentCollective")] public string CurrentCollective { get; init; }
    [JsonPropertyName("helpUrl")] public string HelpUrl { get; init; }
    [JsonPropertyName("profiles")] public List<ProfileContract> Profiles { get; init; }
    [JsonPropertyName("actions")] public List<ActionContract> Actions { get; init; }
    [JsonPropertyName("session")] public SessionDetails Session { get; init; }
    /// <summary>
    /// Declared as object, so System.Text.Json writes the runtime type's members, here those of the
    /// shortcut store's Apps collection.
    /// </summary>
    [JsonPropertyName("appShortcuts")] public object AppShortcuts { get; init; }
    [JsonPropertyName("clientSettings")] public ControllerDefinedClientSettings ClientSettings { get; init; }
    /// <summary>
    /// Also declared as object, to carry the anonymous settings object built in From.
    /// </summary>
    [JsonPropertyName("settings")] public object Settings { get; init; }
    [JsonPropertyName("update")] public UpdateClientData Update { get; init; }
    [JsonPropertyName("hasPendingVersionUpdate")] public bool HasPendingVersionUpdate { get; init; }
    [JsonPropertyName("profileSwitch")] public SwitchingProfileInformation ProfileSwitch { get; init; }

    /// <summary>
    /// Each profile is mapped with its group's name and weight, with Weight falling back to 0 when
    /// there is no group. Fallback needs all of these: a current collective, a group with weight 0,
    /// a CA fingerprint equal to that collective, and IsSessionFallback returning true. A profile
    /// with no grouping gets Weight 0 yet Fallback false, since Grouping?.Weight is null and null
    /// == 0 is false.
    /// </summary>
    public static SetModelContract From(StatusProvider statusProvider)
    {
        // The collective is read once, so every profile's fallback test compares against the same
        // value.
        var current = statusProvider.CurrentCollective;
        // Compared with == against each profile to set Selected; with no selection, no profile is
        // selected.
        var selected = statusProvider.SetupLogic.SelectedProfile;
        // The settings object is read once and used for the settings block, the update and the
        // profile-switch fields.
        var settings = statusProvider.AppSettings;
        return new SetModelContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus.ToString(),
            Suspended = statusProvider.Suspended,
            ShouldAutoLogin = statusProvider.ShouldAutoLogin,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            CurrentCollective = current,
            HelpUrl = statusProvider.HelpUrl,
            Profiles = statusProvider.SetupLogic.Profiles.Select(profile => new ProfileContract
            {
                Id = profile.ExtractedId, Name = profile.Name, Group = profile.Grouping?.Name, Weight = profile.Grouping?.Weight ?? 0,
                Selected = profile == selected,
                Fallback = current != null && profile.Grouping?.Weight == 0 && profile.CaFingerprint == current && statusProvider.IsSessionFallback()
            }).ToList(),
            Actions = statusProvider.GetPendingConsumerActions().Select(ActionContract.From).ToList(),
            Session = statusProvider.SessionDetailsHandler.SessionDetails,
            AppShortcuts = statusProvider.AppShortcutStore.Apps,
            ClientSettings = statusProvider.ClientSettings,
            Settings = new
            {
                autoStart = settings.AutoStart, autoSaml = settings.AutoSaml, pinCaching = settings.PinCaching,
                noIntroMessage = settings.NoIntroMessage, isMultiUser = settings.IsMultiUser, clientType = settings.ClientType.ToString()
            },
            Update = settings.UpdateClientData,
            HasPendingVersionUpdate = statusProvider.HasPendingVersionUpdate,
            ProfileSwitch = settings.LastProfileSwitch
        };
    }
}

public class ProfileContract
{
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; }
    [JsonPropertyName("group")] public string Group { get; init; }
    [JsonPropertyName("weight")] public int Weight { get; init; }
    [JsonPropertyName("selected")] public bool Selected { get; init; }
    /// <summary>
    /// Set only for the weight-0 member of the current collective while the session is a fallback.
    /// </summary>
    [JsonPropertyName("fallback")] public bool Fallback { get; init; }
}

/// <summary>A pending action as the UI shows it: its id and type, its text and error, and what the form needs; never a secret.</summary>
public class ActionContract
{
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("type")] public string Type { get; init; }
    [JsonPropertyName("message")] public string Message { get; init; }
    [JsonPropertyName("isError")] public bool IsError { get; init; }
    [JsonPropertyName("errorMessage")] public string ErrorMessage { get; init; }
    [JsonPropertyName("processing")] public bool Processing { get; init; }
    [JsonPropertyName("details")] public object Details { get; init; }

    /// <summary>
    /// Message and IsError come only from a UserAction, and ErrorMessage and Processing only from a
    /// ProcessingAction; other actions get null and false. ErrorMessage is the Message text of the
    /// action's error, null when there is none. The details come from the first switch case whose
    /// type matches, so order decides when an action matches more than one; an unlisted type gets
    /// null.
    /// </summary>
    public static ActionContract From(IAction action) => new()
    {
        Id = action.Id,
        Type = action.Type,
        Message = (action as UserAction)?.Message,
        IsError = (action as UserAction)?.IsError ?? false,
        ErrorMessage = (action as ProcessingAction)?.ErrorMessage?.Message,
        Processing = (action as ProcessingAction)?.Processing ?? false,
        Details = action switch
        {
            CredentialsLoginAction credentials => new { username = credentials.Username, rememberMe = credentials.RememberMe, useStoredCredentials = credentials.UseStoredCredentials },
            CertificateLoginAction certificate => new
            {
                certificates = certificate.Certificates?.Select(c => new { thumbprint = c.Id, subject = c.Certificate.Subject }),
                selected = certificate.SelectedCertificate?.Id, showPinUi = certificate.ShowPinUi, cancelPinUi = certificate.CancelPinUi
            },
            ExternalLoginAction external => new { loginInProgress = external.LoginInProgress, username = external.Username, autoLoginOngoing = external.AutoLoginOngoing },
            OnBoardingOtpLoginAction otp => new { otpMessage = otp.OtpMessage, secret = otp.Secret, barcode = otp.Barcode, push = otp.Push, fido2 = otp.Fido2 },
            OtpAction otp => new { secret = otp.Secret, push = otp.Push, fido2 = otp.Fido2 },
            EnterPasswordExternalAction external => new { name = external.Name },
            MessageOfTheDayAction motd => new { collective = motd.Collective },
            _ => null
        }
    };
}

/// <summary>
/// Carries the stored settings as one string.
/// </summary>
public class StoredSettingsContract
{
    [JsonPropertyName("storedSettingsBlob")] public string StoredSettingsBlob { get; init; }
}

/// <summary>
/// Carries one link under the JSON name url.
/// </summary>
public class WeblinkContract
{
    [JsonPropertyName("url")] public string Url { get; init; }
}
