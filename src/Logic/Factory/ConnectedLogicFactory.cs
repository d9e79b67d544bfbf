/*
 * Builds the sub-logic of one session from services shared by that session. CreateVpnDriverLogic
 * makes the driver client and keeps it in a field, which CreateSitesLogic then hands to the
 * gateway factory, so sites logic made first would get null. CreateControllerLogic subscribes the
 * controller's log upload to the log package handler and DiscardControllerLogic removes that
 * subscription, so the two calls come in pairs.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>Makes the sub-logic of one signed-in session; the sites reach the gateways through that session's VPN driver link.</summary>
public class ConnectedLogicFactory(
    ActionCenter actionCenter,
    ITokenProvider tokenProvider,
    ICertificateProvider certificateProvider,
    DeviceClaimsHandler deviceClaimsHandler,
    ControllerApi controllerApi,
    ISystemInformationProvider systemInformationProvider,
    ITextCommunicationFactory vpnDriverCommunicationFactory,
    LogPackageHandler logPackageHandler,
    ISettingsManager settingsManager)
{
    /// <summary>
    /// Driver name used in the not-connected message of control channels.
    /// </summary>
    private const string VpnDriverName = "vpnd";
    /// <summary>
    /// Seconds between reconnect attempts, given to the RetryTimer.
    /// </summary>
    private const int VpnDriverReconnectSeconds = 5;
    /// <summary>
    /// Device claims update every 600 seconds, that is ten minutes.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 600;
    /// <summary>
    /// Set by CreateVpnDriverLogic; a later call replaces it, and only sites logic made afterwards
    /// sees the new client.
    /// </summary>
    private VpnDriverClient _vpnDriverClient;

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) => new(tokenProvider, certificateProvider);

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        // Each call opens a new communication over the shared communication factory.
        _vpnDriverClient = new VpnDriverClient(new VpnDriverCommunication(vpnDriverCommunicationFactory), VpnDriverName);
        return new VpnDriverLogic(_vpnDriverClient, new RetryTimer(VpnDriverReconnectSeconds), siteStatusProvider, certificateProvider);
    }

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(actionCenter, controllerApi, loginData.IdentityProvider, settingsManager);

    /// <summary>After CreateVpnDriverLogic: the gateways' control channels go through its driver link.</summary>
    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) =>
        new(new GatewayLogicFactory(_vpnDriverClient, sessionTokenProvider, deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, logPackageHandler));

    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(sessionTokenProvider, sitesLogic, actionCenter.AppShortcutStore);

    /// <summary>While the session is signed in, a gateway's send-logs request uploads the log package to its controller.</summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
    {
        // Each call adds one subscription; calling twice without DiscardControllerLogic between
        // makes one upload request run the upload twice.
        logPackageHandler.OnUploadLogsAsync += controllerApi.UploadLogsAsync;
        return new(loginData.ControllerUrl, loginData.IdentityProvider, controllerApi, userActionLifeCycleLogic, tokenProvider, certificateProvider,
            siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
    }

    /// <summary>
    /// Removing a handler that is not subscribed leaves the event unchanged.
    /// </summary>
    public void DiscardControllerLogic() => logPackageHandler.OnUploadLogsAsync -= controllerApi.UploadLogsAsync;
}
