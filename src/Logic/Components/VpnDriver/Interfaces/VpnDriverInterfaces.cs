/*
 * Declares how VPN driver logic and the driver talk. Site status, errors and connection changes
 * come in as events, while site configuration and gateway disconnections go out as calls.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}

public delegate void ErrorDelegate(VpnErrorCode code, string message);

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

/// <summary>
/// The message is passed as object; the site id tells which site's control channel it belongs to.
/// </summary>
public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);

public delegate void ControlChannelErrorReceivedDelegate(string siteId);

/// <summary>The VPN driver as VpnDriverLogic drives it.</summary>
public interface IVpnDriver
{
    string DriverName { get; }
    bool Connected { get; }
    bool OutOfSync { get; }
    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ErrorDelegate OnError;
    event Action<bool> OnConnectionChanged;
    event Action<uint> OnNetworkIdleStatus;
    void Connect();
    void Close();
    void SetLogLevel(LogLevel logLevel);
    void SynchronizeSiteConfig(SiteConfig siteConfig);
    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
    void LogExtraInfo();
}

/// <summary>The driver link shared by the control channels of all sites.</summary>
public interface IVpnDriverControlChannelCommunication
{
    /// <summary>
    /// All sites share these events and one send call, and the site id in each message or contract
    /// tells them apart.
    /// </summary>
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    event Action<bool> OnConnectionChanged;
    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
