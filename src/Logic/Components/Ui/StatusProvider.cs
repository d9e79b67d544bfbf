/*
 * Sits between the UI and the session layer. UI calls for logout, suspend, profile changes and
 * settings go to SetupLogic, SessionCollectionLogic, the settings manager and secure storage, and
 * state changes go back out as events, mostly through SendCurrentState. The constructor wires
 * events from setup, logging, storage and the session collection. SessionCollectionLogic must be
 * assigned before members that use it run. Each time the current session changes,
 * HandleSessionChanging moves the action-center and web-status subscriptions to the new session.
 * Session-backed properties fall back to defaults or null when no session is current.
 */
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;


namespace Shared.Client.Logic.Components.Ui;

		public class StatusProvider : IActionCenterConsumer
{
	/// <summary>
	/// Returned by AppShortcutStore, and so by HandleSaveLogs, whenever there is no action center.
	/// </summary>
	private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
	private readonly LogPackageHandler _logPackageHandler;

	private readonly ISettingsManager _settingsManager;
	private readonly ISecureStorage _secureStorage;
	private readonly ISystemInformationProvider _systemInformationProvider;
	public readonly AppSettings AppSettings;

	private readonly IVersionUpdateLogic _versionUpdateLogic;
	/// <summary>
	/// Fallbacks so that ClientSettings and SessionDetailsHandler return an object even with no
	/// current session.
	/// </summary>
	private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
	private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();
	/// <summary>
	/// Set by ReloadWebProfiles while a connection is not idle; Logout clears it and runs the
	/// reload it postponed.
	/// </summary>
	private bool _profilesNeedReload;

	private readonly SessionCollection _sessionCollection;
	private SessionCollectionLogic _sessionCollectionLogic;
	public SetupLogic SetupLogic { get; }

	public StatusProvider(SetupLogic setupLogic,
		LogPackageHandler logPackageHandler,
		ISettingsManager settingsManager,
		ISecureStorage secureStorage,
		ISystemInformationProvider systemInformationProvider,
		IVersionUpdateLogic versionUpdateLogic,
		AppSettings appSettings,
		SessionCollection sessionCollection)
	{
		SetupLogic = setupLogic;
		_versionUpdateLogic = versionUpdateLogic;
		// Any setup update is pushed to the UI as a full state send.
		SetupLogic.OnSetupUpdated += () => SendCurrentState();

		_logPackageHandler = logPackageHandler;
		_logPackageHandler.OnSaveLogs += HandleSaveLogs;

		_settingsManager = settingsManager;

		_secureStorage = secureStorage;
		_secureStorage.OnReload += ReloadWebProfiles;

		_systemInformationProvider = systemInformationProvider;

		AppSettings = appSettings;

		_sessionCollection = sessionCollection;
		// Receives the session logic that becomes current, or null when none does.
		_sessionCollection.OnSessionChanging += HandleSessionChanging;
		_sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
	}

	/// <summary>
	/// Only the setter is public. Each assignment hooks the new value's events and unhooks none
	/// from an earlier value, and a null value throws on the first subscription.
	/// </summary>
	public SessionCollectionLogic SessionCollectionLogic
	{
		private get => _sessionCollectionLogic;
		set
		{
			_sessionCollectionLogic = value;
			_sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
			_sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
			// The selected profile id is persisted through the settings manager.
			_sessionCollectionLogic.OnProfileSelected += (profileId) => _settingsManager.Profile = profileId;
		}
	}

	/// <summary>
	/// This and the members below that read _sessionCollectionLogic directly throw if the setter
	/// has not run yet.
	/// </summary>
	public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();

	public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

	/// <summary>
	/// May be null. Most members below use ?. with a default, so having no session yields Idle,
	/// false, null or the fallback objects.
	/// </summary>
	private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

	public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

	public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

	public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

	public string HelpUrl => CurrentSessionLogic?.HelpUrl;

	public bool ShouldAutoLogin { get; set; }

	/// <summary>
	/// Unlike its neighbours, this has no null check, so it needs a current session.
	/// </summary>
	public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;

	public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

	/// <summary>
	/// With no current session this falls back to Idle.
	/// </summary>
	public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

	public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

	/// <summary>
	/// The collective is identified by the CA fingerprint of the current profile.
	/// </summary>
	public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

	public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

	public IReadOnlyList<string> ProfilesControlledByAdminCollectives
	{
		get => _settingsManager.ProfilesControlledByAdminCollectives;
		set => _settingsManager.ProfilesControlledByAdminCollectives = value;
	}

	public List<IAction> GetPendingConsumerActions()
	{
		// Without an action center the UI gets a new empty list instead of null.
		return ActionCenter == null ? [] : ActionCenter.GetPendingConsumerActions();
	}

	public IUserAction GetUserActionFromId(string id)
	{
		return ActionCenter?.GetUserActionFromId(id);
	}

	public void HandleIsClientUpdatingState(bool isUpdating)
	{
		AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
		SendCurrentState();
	}

	/// <summary>
	/// Marks the profile switch as started, using local time, and sends state so the UI can show
	/// it.
	/// </summary>
	private void HandleOnStartProfileSwitch()
	{
		AppSettings.LastProfileSwitch = new SwitchingProfileInformation
		{
			SwitchingStatus = ProfileSwitching.Switching,
			Timestamp = new DateTimeOffset(DateTime.Now)
		};
		SendCurrentState();
	}

	private void HandleOnFinishProfileSwitch()
	{
		// Only a switch still marked Switching becomes Done, so a finish with no recorded start
		// changes nothing. No state is sent from here.
		if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
		{
			AppSettings.LastProfileSwitch = new SwitchingProfileInformation
			{
				SwitchingStatus = ProfileSwitching.Done,
				Timestamp = new DateTimeOffset(DateTime.Now)
			};
		}
	}

	/// <summary>
	/// Handlers come off whichever session is current when the event fires and go onto the session
	/// passed in, so nothing is left subscribed twice.
	/// </summary>
	private void HandleSessionChanging(ISessionLogic sessionLogic)
	{
		if (ActionCenter != null)
		{
			ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
			ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
			ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
			ActionCenter.OnSendCurrentState -= SendCurrentState;
		}

		// With no current session this resolves to the default handler, so the unsubscribe runs
		// against that instead.
		if (SessionDetailsHandler != null)
		{
			SessionDetailsHandler.OnWebStatusUpdated -= OnWebStatusUpdated;
		}

		// A null session leaves every session handler detached.
		if (sessionLogic == null)
		{
			Log.Info("No session currently in use");
			return;
		}

		sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += OnWebStatusUpdated;
		// Fired at once so listeners refresh their web status for the newly attached session.
		OnWebStatusUpdated?.Invoke();
		Log.Debug("Session has been updated");
		sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
		sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
		sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
		sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
	}

	public event SuspendOrResumeDelegate OnSuspendOrResume;
	public event CleanUpStateDelegate OnCleanUpState;
	public event SendCurrentStateDelegate OnSendCurrentState;
	public event SendStoredSettingsDelegate OnSendStoredSettings;
	public event ShutdownDelegate OnShutdown;
	public event ReadyDelegate OnReady;
	public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
	public event SamlLinkDelegate OnSendSamlLink;
	public event WeblinkActivatedDelegate OnSendWeblink;
	public event LogoutDelegate OnLogout;
	public event Action OnWebStatusUpdated;

	/// <summary>
	/// Most state-changing methods here end with this call, so the UI receives the whole state
	/// again.
	/// </summary>
	public void SendCurrentState()
	{
		OnSendCurrentState?.Invoke();
	}

	public void CleanState()
	{
		Log.Debug("Clean state");
		OnCleanUpState?.Invoke();
	}

	/// <summary>
	/// Example: ReloadWebProfiles arrives while Connected, so only the flag is set; this logout
	/// then clears the flag and starts the postponed reload without awaiting it.
	/// </summary>
	public void Logout(bool clearCredentials)
	{
		Log.Debug("Logging out");
		_sessionCollectionLogic.Logout(clearCredentials, null);

		if (_profilesNeedReload)
		{
			_profilesNeedReload = false;
			SetupLogic.ReloadProfilesForWebAsync();
		}
	}

	public async Task SuspendAsync()
	{
		Log.Debug("Suspending");
		// The private getter returns the same field, so the same requirement applies.
		await SessionCollectionLogic.SuspendAsync();
		NotifyOnSuspendOrResume();
	}

	public void Resume()
	{
		Log.Debug("Resuming");
		SessionCollectionLogic.Resume();
		NotifyOnSuspendOrResume();
	}

	public void Shutdown()
	{
		Log.Debug("Shutting down");
		OnShutdown?.Invoke();
	}

	public void SwitchProfile(string id)
	{
		Log.Debug($"Switch profile {id}");
		// The profile change is started but not awaited, so this returns before the switch
		// completes.
		SetupLogic.SetProfileAsync(id);
	}

	public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

	public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

	/// <summary>
	/// ConnectionStatus is Idle also when no session is current, so the reload then runs straight
	/// away.
	/// </summary>
	public void ReloadWebProfiles()
	{
		Log.Info("Signal received for reloading web profiles.");
		if (ConnectionStatus == ConnectionStatus.Idle)
		{
			SetupLogic.ReloadProfilesForWebAsync();
		}
		else
		{
			_profilesNeedReload = true;
		}
	}

	public void ClearProfiles()
	{
		foreach (var profile in _sessionCollection.Profiles)
		{
			// Removals are started one after another and none is awaited.
			SetupLogic.RemoveProfileAsync(profile);
		}
	}

	public Task RemoveProfileAsync(string id)
	{
		// Matches on ExtractedId; an unknown id yields a completed task and removes nothing.
		var profile = SetupLogic.Profiles.FirstOrDefault(known => known.ExtractedId == id);
		return profile == null ? Task.CompletedTask : SetupLogic.RemoveProfileAsync(profile);
	}

	/// <summary>The user approved the client; the approval is kept.</summary>
	public bool VerifyUserApproval()
	{
		// The result is the value read back from the settings manager after the write, not a
		// constant true.
		_settingsManager.HasUserApproval = true;
		return _settingsManager.HasUserApproval;
	}

	public void WipeData()
	{
		Log.Debug("Wiping data");
		// Both stores are cleared, but no state is sent to the UI afterwards.
		_secureStorage.Wipe();
		_settingsManager.Wipe();
	}

	public void Ready(ReadyParams readyParams)
	{
		if (Log.IsDebugEnabled)
		{
			// Checked first so the parameters are serialized to JSON only when debug logging is
			// on.
			Log.Debug($"NotifyOnReady with '{readyParams.ToJson()}'");
		}

		Log.Trace("Received ready");

		// After the blob is saved, AutoSaml and NoIntroMessage are read back from the settings
		// manager into AppSettings.
		if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
		{
			Log.Info("Received storage blob from the UI.");
			_secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
			AppSettings.AutoSaml = _settingsManager.AutoSaml;
			AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
			if (AppSettings.NoIntroMessage)
			{
				// With no current session this marks the banner on the fallback handler's details.
				SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
			}
		}

		OnReady?.Invoke();
		SendCurrentState();
		// Set after OnReady and the state send, so handlers of both still see the previous
		// ShouldAutoLogin value.
		ShouldAutoLogin = readyParams.AutoLogin;
	}

	public void SetAutoStart(bool autoStart)
	{
		// Each setter below changes AppSettings first and then persists it through UpdateSettings.
		AppSettings.AutoStart = autoStart;
		UpdateSettings(AppSettings);
	}

	public void SetAutoSaml(bool autoSaml)
	{
		AppSettings.AutoSaml = autoSaml;
		UpdateSettings(AppSettings);
	}

	public void SetPinCaching(bool pinCaching)
	{
		AppSettings.PinCaching = pinCaching;
		UpdateSettings(AppSettings);
	}

	public void SetLocale(string locale)
	{
		Log.Info($"Setting locale to {locale}.");
		I18NHelper.SetLanguageFromLocale(locale);
	}

	public void SetNoIntroMessage(bool noIntroMessage)
	{
		AppSettings.NoIntroMessage = noIntroMessage;
		UpdateSettings(AppSettings);
	}

	public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
	{
		Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
		_systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
		// Only locale, os, deviceId and browser go to the system information provider; the host is
		// kept in AppSettings.
		AppSettings.BrowserHost = host;
	}

	public Task<string> SaveLogsAsync() => _logPackageHandler.SaveLogsAsync();

	public void PortalIntroductionShown()
	{
		SessionCollectionLogic.PortalBannerShown();
	}

	public void SendStoredSettings(string secureStorageBlob)
	{
		OnSendStoredSettings?.Invoke(secureStorageBlob);
	}

	/// <summary>
	/// When the settings manager reports IsService, this returns before persisting, clearing any
	/// PIN or sending state. In that case the change stays only in AppSettings.
	/// </summary>
	private void UpdateSettings(AppSettings settings)
	{
		Log.Trace("[NotifyOnSettingsUpdated]");

		if (_settingsManager.IsService)
		{
			return;
		}

		_settingsManager.AutoStart = settings.AutoStart;
		_settingsManager.AutoSaml = settings.AutoSaml;
		_settingsManager.PinCaching = settings.PinCaching;
		_settingsManager.NoIntroMessage = settings.NoIntroMessage;

		// Example: SetPinCaching(false) while the selected profile uses a CertificateProvider
		// removes that certificate's cached PIN; other provider types skip this through the
		// as-cast.
		if (!settings.PinCaching)
		{
			(_sessionCollection.SelectedProfile?.IdentityProvider as Logic.IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
		}

		SendCurrentState();
	}

	private void NotifyOnSuspendOrResume()
	{
		Log.Trace("[NotifyOnSuspendOrResume]");
		OnSuspendOrResume?.Invoke();
		SendCurrentState();
	}

	/// <summary>
	/// State is sent before and after the update. On success IsClientUpdating stays true and the
	/// error is cleared; on failure the error text is recorded and IsClientUpdating is reset.
	/// </summary>
	public async Task<(bool Succeeded, ErrorMessage ErrorMessage)> StartUpdatingAsync()
	{
		AppSettings.UpdateClientData.IsClientUpdating = true;
		SendCurrentState();

		(bool succeeded, ErrorMessage errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();

		if (succeeded)
		{
			AppSettings.UpdateClientData.HasError = false;
			AppSettings.UpdateClientData.ErrorMessage = null;
		}
		else
		{
			AppSettings.UpdateClientData.HasError = true;
			// Read only on failure, which requires a non-null errorMessage in that case.
			AppSettings.UpdateClientData.ErrorMessage = errorMessage.Message;
			AppSettings.UpdateClientData.IsClientUpdating = false;
		}

		SendCurrentState();
		return (succeeded, errorMessage);
	}

	public async Task NotifyOnProfileConfigurationsUpdatedAsync(
        	ProfileSettingsContract profileSettings,
        	ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        	bool applyProfilesDirectly)
	{
		Log.Trace("[NotifyOnProfileConfigurationReceived]");

		// Both early returns leave state unchanged and send nothing to the UI.
		if (profileSettings == null)
		{
			Log.Debug("Empty profile configuration received. Disregarding.");
			return;
		}

		if (configuringCollectiveIdentifier == null)
		{
			Log.Warn("Not possible to configure profiles without collective identifier.");
			return;
		}

		// Applying directly also requests auto-login, and the flag is never cleared here.
		if (applyProfilesDirectly)
		{
			ShouldAutoLogin = true;
		}

		// SetupLogic decides whether the user must confirm. If so, a user action is added whose
		// callback applies the configurations from disk; otherwise any such pending action is
		// removed.
		var needsUserAction = SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);
		if (needsUserAction)
		{
			await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
		}
		else
		{
			await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
		}

		SendCurrentState();
	}

	private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
	{
		Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

		// All async subscribers are awaited through AsyncEvent before the state is sent.
		await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);

		SendCurrentState();
	}

	private void NotifyOnSendSamlLink(string url, Guid? instance)
	{
		Log.Trace("[NotifyOnSendSamlLink]");
		// Without an instance, only the first subscriber gets the link, invoked through
		// DynamicInvoke with a null instance; with an instance, every subscriber gets it.
		if (instance == null)
		{
			OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
		}
		else
		{
			OnSendSamlLink?.Invoke(url, instance);
		}
	}

	private void NotifyOnSendWeblink(string url)
	{
		Log.Trace("[NotifyOnSendWeblink]");
		OnSendWeblink?.Invoke(url);
	}

	/// <summary>
	/// Writes extra session info into the temp directory when a session exists, and returns the
	/// current or fallback shortcut store to the log packager.
	/// </summary>
	private AppShortcutStore HandleSaveLogs(string systemTempDir)
	{
		CurrentSessionLogic?.LogExtraInfo(systemTempDir);
		return AppShortcutStore;
	}
}
