/*
 * Drives one session for a profile through a small state machine. It starts in IdleState,
 * CreateAsync moves it to LoggingInState, a finished login moves it to LoggedInState, and a logout
 * request queues a DisconnectingState that ends back in LoggingInState. PrepareStateAsync builds
 * the sub-logics for a state being entered, and DiscardStateAsync releases those of a state being
 * left. The sub-logics are login, controller, site status, device network, VPN driver, user
 * actions, sites and client apps. ProcessAsync first applies any queued state and then runs the
 * current state, which calls back into the Process*Async methods here. Token, controller,
 * device-network and version-update events feed client settings, profile configuration and UI
 * state into the shared StatusProvider.
 */
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Return type of GetConnectedSites; SitesLogic computes the value.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        None,
        Partially,
        All
    }

    private ControllerDefinedClientSettings _clientSettings;
    string _helpUrl;
    /// <summary>
    /// Read from whichever state object is current, so it changes with every successful transition;
    /// Resume writes into it directly.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
    public IActionCenter ActionCenter { get; }
    public SessionDetailsHandler SessionDetailsHandler { get; }
    /// <summary>
    /// False whenever no site status provider exists, that is, before LoggedInState is prepared and
    /// after DisconnectingState is discarded.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;
    public Profile Profile { get; }

    /// <summary>
    /// Written when the controller probe fails and when a collective failover goes ahead.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }
    public Guid? RetryGuid { get; set; }

    /// <summary>
    /// Every assignment pushes the full state to the UI through SendCurrentState, even if the value
    /// did not change.
    /// </summary>
    public ControllerDefinedClientSettings ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    public string HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    private readonly LoginData _loginData;
    /// <summary>
    /// These sub-logics stay null until LoggedInState is prepared. Leaving LoggedInState nulls the
    /// controller and user-action logic, and leaving DisconnectingState nulls the rest.
    /// </summary>
    private VpnDriverLogic _vpnDriverLogic;
    private ControllerLogic _controllerLogic;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private SiteStatusProvider _siteStatusProvider;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    private ClientAppLogic _clientAppLogic;
    /// <summary>
    /// Rebuilt on every read from the CA certificate thumbprint and the controller host. It tags
    /// the source of the profile configurations passed to the status provider.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier => new(
        _certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
        _loginData.ControllerUrl.Url.Host);
    /// <summary>
    /// Together with _removeCredentialsOnLogout, set by Logout and read later by
    /// ProcessDisconnectingAsync and ProcessLoggingInAsync, which clears the message after its
    /// first login pass.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Set at the start of DisposeAsync; here only the auto-update trigger checks it.
    /// </summary>
    private bool _disposing;
    private SessionLogicState _internalState;
    /// <summary>
    /// A state requested outside the processing loop. It is applied at the start of the next
    /// ProcessAsync and then cleared.
    /// </summary>
    private SessionLogicState _queuedState;
    /// <summary>
    /// Serialises writes from the VPN driver's idle event with reads in EvaluateIdleTimeoutAsync.
    /// </summary>
    private readonly object _networkActivityLock = new();
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    /// <summary>
    /// Working if either the VPN driver or the sites logic is working. Both must exist, which holds
    /// only between preparing LoggedInState and discarding DisconnectingState.
    /// </summary>
    public LogicStatus Status
    {
        get
        {
            if (_vpnDriverLogic.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            return _sitesLogic.Status == LogicStatus.Working ? LogicStatus.Working : LogicStatus.Idle;
        }
    }

    /// <summary>
    /// A constructor cannot await, so construction and the first transition are split. The caller
    /// gets an instance that has already asked to move from IdleState to LoggingInState. If that
    /// transition is refused, the instance stays Idle.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(
        ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi)
    {
        var instance = new SessionLogic(
            actionCenter,
            profile,
            tokenProvider,
            deviceClaimsHandler,
            loginLogicFactory,
            connectedLogicFactory,
            appConfig,
            versionUpdateLogic,
            statusProvider,
            sessionDetailsHandler,
            certificateProvider,
            clientType,
            controllerApi,
            controllerLoginApi);

        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    private SessionLogic(
        ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi)
    {
        ActionCenter = actionCenter;
        // Gives the first UpdateInternalStateAsync call a current state to transition from.
        _internalState = new IdleState(this);

        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;

        // Shared with the login and connected-logic factories. Before sign-in it also buffers
        // consumables that arrive early.
        _loginData = new LoginData { ControllerUrl = profile.ControllerUrl, IdentityProvider = profile.IdentityProvider };

        // Each subscription made here is removed again in DisposeAsync.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
        // Two handlers run per entitlement update: the session details are refreshed, and client
        // settings, profile configuration and auto-update are handled here.
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;
        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;

        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    /// <summary>
    /// Unsubscribes from every external event before disposing sub-logics, so handlers stop
    /// touching objects that are being released. Each sub-logic is disposed only if it currently
    /// exists.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        _disposing = true;
        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
        _connectedLogicFactory.DiscardControllerLogic();

        // Drops any pending logout message so it is not carried into a later login pass.
        _logoutErrorMessage = null;

        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
        }

        _deviceNetworkLogic?.Dispose();
        _clientAppLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();
        _controllerLoginApi.Dispose();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing when already disconnected. Otherwise it marks site status and session details
    /// as suspended and hands SitesLogic an empty site set flagged as changed. It then runs the VPN
    /// driver and client apps once in that state. When not disconnected, it relies on the
    /// LoggedInState sub-logics existing.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        // One timestamp is shared by the site sync and the VPN driver step so both act on the same
        // moment.
        Time currentTime = Time.GetTimeInSecondsSinceStart();

        await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        ProcessVpnDriver(currentTime);

        await _clientAppLogic.ProcessAsync();
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Sets Connecting only while signed in, when the controller logic exists; the site status
    /// provider is only present after LoggedInState was prepared.
    /// </summary>
    public void Resume()
    {
        if (_controllerLogic != null)
        {
            // Writes into the current state object; a later transition replaces that object and
            // its status.
            _internalState.ConnectionStatus = ConnectionStatus.Connecting;
            _controllerLogic.ResetDeviceClaimUpdateTimer();
        }
        SessionDetailsHandler.Resume();

        // Before sign-in, or after disconnecting, there is no provider to un-suspend.
        if (_siteStatusProvider == null)
        {
            return;
        }

        // Clears the suspension first, then reloads the site configuration so the provider works
        // on fresh site data.
        _siteStatusProvider.Suspended = false;
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    /// <summary>
    /// Wrapped as a consumable. When signed in it goes to the user-action logic right away.
    /// Otherwise it waits in the login data until LoggedInState is prepared.
    /// </summary>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    /// <summary>
    /// Has no effect before sign-in, since there is no user-action logic to hold requests.
    /// </summary>
    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    public ConnectedSitesStatus GetConnectedSites()
    {
        return _sitesLogic.GetConnectedSites();
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, it skips when (disconnected and not suspended) or
    /// when no positive inactivity timeout is set. A suspended session can therefore still time
    /// out. The user-idle check comes first; network idle is checked only when enabled and the user
    /// is still within the limit.
    /// </summary>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        if (_internalState.ConnectionStatus.IsDisconnected() && !IsSuspended
            || _tokenProvider.AuthenticationData is not {InactivityTimeoutMinutes: > 0})
        {
            return;
        }

        // Minutes to seconds: a timeout of 15 gives 900, so 901 idle seconds triggers sign-out and
        // 900 does not.
        var inactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

        if (userSecondsIdle > inactivityTimeout)
        {
            Log.Info(
                $"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
            return;
        }

        if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            return;
        }

        // Network idle is measured from the last reported activity. If the driver reports 120 s
        // idle at time T and this runs at T+300 s, the result is 420 s.
        double networkSecondsIdle;
        lock (_networkActivityLock)
        {
            networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
        }

        if (networkSecondsIdle > inactivityTimeout)
        {
            Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                     $"for {networkSecondsIdle:F0} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
        }
    }

    /// <summary>
    /// Only records the options and queues DisconnectingState; teardown happens at the next
    /// ProcessAsync. A second call before then overwrites the options and the queued state.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Profile settings forced by the controller are always marked to be applied directly.
    /// </summary>
    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier,
            true).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when it acted: in a session fallback where setup logic wants a reconnect
    /// on token renewal. It then clears the group's unavailability and reselects the profile.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (_statusProvider.IsSessionFallback() && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfile();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fills each site's description and entitlement count from its entitlement token. A site
    /// without a token gets a null description and a count of 0. A null site list is passed on as
    /// null.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic.GetSites();
        sites?.ForEach(site =>
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
        });
        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Clears tokens and unpauses the platform. It does not touch stored credentials or the state
    /// machine.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate, stored credentials and the OIDC refresh token. It is used
    /// only when a logout asked for credentials to be removed.
    /// </summary>
    private void ClearLoginSettings()
    {
        Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

        Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);

        Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    /// <summary>
    /// Expects a signed-in session, since it uses the controller logic. Marking the tokens Expired,
    /// not Expiring, sets them to the Expired validity instead of the Expiring one used for IP
    /// changes.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync()
    {
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// An address change restarts the controller retry and device-claim timers and marks
    /// entitlement tokens Expiring.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic.ResetRetryTimer();
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }

    /// <summary>
    /// IsDownloading and HasError both come from the single State value, so at most one of them is
    /// true.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateClientData = _statusProvider.AppSettings.UpdateClientData;
        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;
        _statusProvider.SendCurrentState();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Consumables buffered here are handed to the user-action logic when PrepareStateAsync creates
    /// it for LoggedInState.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            // If we are in the login screen, there is no user action logic yet. This means that we have to store the
            // incoming consumable until the login process is done, and is able to configure the client.
            _loginData.Consumables.Add(updateConsumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
        }
    }

    /// <summary>
    /// Only failed launches are reported; while not signed in the report waits for the next
    /// sign-in, like any other consumable.
    /// </summary>
    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        if (!succeeded)
        {
            await AddConsumableAsync(new UnsupportedShortcutConsumable(source))
                .ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// Updates arriving while no sites logic exists are dropped.
    /// </summary>
    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// Turns a relative idle count into an absolute timestamp, so EvaluateIdleTimeoutAsync gets a
    /// correct elapsed time however long after the event it runs.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        // An identity provider that does not implement IRememberMe counts as not remembered.
        // Credentials are then removed on the idle logout.
        bool rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe == true;
        Logout(!rememberMe, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        if (IsSuspended)
        {
            // When the site logic is suspended, it is not always being processed properly.
            // This will make sure that after we have sent the error message about the log out,
            // the log out will be performed.
            await ProcessAsync(currentTime);
        }
    }

    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        // Runs for every client type before any branching.
        _deviceNetworkLogic?.ResetTimeout();

        // Web, Connector and Sso clients never receive profile configurations here. For other
        // types, settings are applied directly when forced or when the client is Headless.
        if (_clientType is not (ClientType.Web or ClientType.Connector or ClientType.Sso))
        {
            bool applyDirectly = authorizationData.ProfileSettings?.Force == true ||
                                 _clientType == ClientType.Headless;
            await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData.ProfileSettings,
                ConfiguringCollectiveIdentifier, applyDirectly);
        }
        else if (authorizationData.ProfileSettings is { ControlledByAdmin: true })
        {
            Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        // Read from the token provider's current authorization data, not from the argument. Each
        // setter pushes state, so the UI is updated twice.
        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;

        _settingsManager.UiControllerSettings =
            UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        // Policy toggles are enforced only outside service mode. DoNotUpdate leaves the local
        // auto-SAML and auto-start settings as they are.
        if (_clientSettings != null && _settingsManager.IsService == false)
        {
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info("Keep me signed in is disabled by Policy. " +
                         "Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.DoNotUpdate)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.DoNotUpdate)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
        // An empty or missing update URL ends the handler before any version-update work.
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
        // Failure to start the update is only logged; the session goes on.
        var updateTriggered = await _versionUpdateLogic
            .TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate).ConfigureAwait(false);
        if (!updateTriggered)
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// Tri-state probe. True means the controller answered. False means it failed while DNS works,
    /// or the wait was cancelled. Null means DNS also failed, which is treated as a local network
    /// problem. The first call initialises the controller; later calls fetch the identity provider
    /// as the probe.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() =>
            {
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null, _loginData.IdentityProvider.Name, null,
                        out _, out _, out _);
                }
                else _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name);
            }, cancellationToken);
        }
        catch (Exception)
        {
            if (!await _controllerLoginApi.IsDnsResponsive())
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }

            // Only a controller-side failure stamps UnavailableAt and cleans up the controller
            // API; a DNS failure leaves both alone.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        // A cancellation that arrives after the probe succeeded still reports false, without
        // marking the profile unavailable.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reached from the login API, the controller logic and the sites logic. It acts only in
    /// profile groups, and only once at least a minute has passed since the group's first
    /// unavailable profile. For example, 30 s later gives 0.5 minutes, which is below 1, so it
    /// waits. It also skips when DNS is down.
    /// </summary>
    private async Task HandleOnCollectiveFailoverTriggeredAsync()
    {
        if (!_statusProvider.IsProfileGroup)
        {
            return;
        }

        Log.Info("Collective failover triggered.");
        var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();
        // DateTimeOffset subtraction compares instants, so using Now here against UTC stamps
        // elsewhere does not skew the result.
        double minutesSinceAllProfilesFailed = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;
        int retryProfileSwitchDelay = 1;

        if (minutesSinceAllProfilesFailed < retryProfileSwitchDelay)
        {
            Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return;
        }

        if (!await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
        {
            Log.Info("Looks like a local network problem, skipping failover.");
            return;
        }

        // Marks this profile unavailable, then enables auto-login so the reselected profile signs
        // in without user input.
        UnavailableAt = DateTimeOffset.UtcNow;

        _statusProvider.ShouldAutoLogin = true;

        _statusProvider.SetupLogic.RefreshSelectedProfile();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // A state queued by Logout takes effect before the current state is processed.
        await UpdateToQueuedStateAsync();

        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            Log.Warn("InvalidOperationException in Session Process: " + e.Message);
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        // True only when a login action is pending and its error code is 402.
        return loginAction?.ErrorMessage?.Code == 402;
    }

    public void ClearLoginErrorMessage()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

        // Nothing to clear when no login action is pending.
        if (loginAction == null) return;
        loginAction.RemoveErrorMessage();
    }

    /// <summary>
    /// Nothing runs while the platform reports it should not be running. Device network logic runs
    /// before the suspension check, so it keeps being processed while suspended. The rest runs in
    /// order: user actions, controller, VPN driver, site sync, client apps, then the site list for
    /// session details.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);

        if (IsSuspended)
        {
            return;
        }

        await _userActionLifeCycleLogic.ProcessAsync();

        await _controllerLogic.ProcessAsync(currentTime);

        ProcessVpnDriver(currentTime);

        // The flag tells SitesLogic whether the site set changed since the last read.
        bool hasChanged = _siteStatusProvider.GetSitesOnChange(out Sites.Types.Sites sites);
        await _sitesLogic.SynchronizeSitesAsync(sites, hasChanged, currentTime).ConfigureAwait(false);

        await _clientAppLogic.ProcessAsync();

        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver is only logged. A malfunction queues a logout that keeps credentials
    /// and shows the driver's message. Other exceptions propagate to the caller.
    /// </summary>
    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible TUN driver detected. Details: {e.Message}");
        }
        catch (VpnDriverMalfunctionException e)
        {
            Log.Error($"Error in TUN driver. Error: {e.Message}");
            Logout(false, new ErrorMessage(e.Message));
        }
    }

    /// <summary>
    /// The login logic reads ShouldAutoLogin through a callback, so it sees later changes. For
    /// LoggedInState, objects are built in dependency order: the site status provider feeds device
    /// network, VPN driver and controller logic, and the user-action logic feeds sites and client
    /// apps. Network activity is reset so network idle counts from sign-in.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin,
                    _clientType == ClientType.Sso);
                break;
            case LoggedInState:
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                // Consumables buffered while signing in are applied as soon as the user-action
                // logic exists.
                await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);
                _sitesLogic =
                    _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic,
                        _siteStatusProvider);
                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _clientAppLogic =
                    _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic,
                        _userActionLifeCycleLogic);

                // Client apps start from the entitlements already present in the authorization
                // data, without waiting for the next token update.
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                _controllerLogic =
                    _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic,
                        _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

                // Loads the site configuration last, once every consumer of the provider is wired
                // up.
                _siteStatusProvider.UpdateSiteConfig();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Leaving LoggedInState releases only the controller and user-action logic. Sites, VPN driver,
    /// device network and site status live on until DisconnectingState is discarded. While the
    /// user-action logic is null, new consumables are buffered in the login data again.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");

        switch (internalState)
        {
            case LoggingInState:
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
                _loginLogic = null;
                break;
            case LoggedInState:
                _controllerLogic.OnLogout -= Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                // The factory drops its controller logic before the instance itself is disposed.
                _connectedLogicFactory.DiscardControllerLogic();
                if (_controllerLogic != null)
                {
                    await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                }

                _controllerLogic = null;

                await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                _userActionLifeCycleLogic = null;

                _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                break;
            case DisconnectingState:
                _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic.Dispose();
                _deviceNetworkLogic = null;

                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;

                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The logout message and the remove-credentials flag are passed on every pass, but the message
    /// is cleared after the first, so it is delivered once. When login finishes, the session moves
    /// to LoggedInState and runs the network, VPN driver and sub-logic steps at once, so the first
    /// connected tick does not wait a cycle.
    /// </summary>
    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        var loginFinished =
            await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        _logoutErrorMessage = null;
        if (!loginFinished)
        {
            return;
        }

        Log.Debug("Login finished.");
        await UpdateInternalStateAsync(new LoggedInState(this,
            _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        if (_deviceNetworkLogic != null)
        {
            // Device network logic runs here and again inside ProcessSubLogicAsync, so it is
            // processed twice on this tick.
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        ProcessVpnDriver(currentTime);
        await ProcessSubLogicAsync(currentTime);
    }

    /// <summary>
    /// An optional wipe runs first: certificate, credentials, refresh token, cookies, remember-me
    /// and certificate pin. Then tokens are cleared and the KeepMeSignedIn policy is kept for the
    /// next login. After action center and session cleanup, profile configurations are reloaded
    /// from disk. Last, the session returns to LoggingInState with auto-login off, and the profile
    /// group is reset and reselected.
    /// </summary>
    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");

        if (_removeCredentialsOnLogout)
        {
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            (Profile.IdentityProvider as Logic.IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
        }

        Logout();
        // Null when no client settings were received in this session.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        await _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync().ConfigureAwait(false);
        await UpdateInternalStateAsync(new LoggingInState(this));
        _statusProvider.ShouldAutoLogin = false;

        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// Overwrites any existing entitlements.json in the given directory. VPN driver details are
    /// added only while a driver exists.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        var entitlements = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlements);
        _vpnDriverLogic?.LogExtraInfo();
    }

    /// <summary>
    /// The queued state is cleared even if the transition is refused, so a refused request is
    /// dropped, not retried.
    /// </summary>
    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    /// <summary>
    /// The current state decides through DoTransitionAsync whether to allow the change. The old
    /// state stays current until it returns true, and a refusal leaves everything as it was.
    /// </summary>
    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }
}
