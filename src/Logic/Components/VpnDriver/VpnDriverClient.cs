/*
 * Wraps one VpnDriverCommunication link: its events are raised again under this class's own names,
 * and its status changes set Connected. The JSON of the last deployed site config is kept, so the
 * same config is never sent twice and a dropped link forces the next one out. Control channels
 * made by Create each belong to one site and send through SendControlChannelMessage on this same
 * link. Create throws until a status change has marked the link connected, so Connect must come
 * first.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The VPN driver over VpnDriverCommunication: deploys a site config only when it changed, and shares the
/// link with the control channels of all sites.
/// </summary>
public class VpnDriverClient : IVpnDriver, IVpnDriverControlChannelCommunication, ITextMessageCommunicationFactory
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// JSON of the site config last deployed, or null after Close-free disconnects and before any
    /// deploy, so the next config differs and is sent.
    /// </summary>
    private string _deployedSiteConfig;

    public VpnDriverClient(VpnDriverCommunication communication, string driverName)
    {
        _communication = communication;
        DriverName = driverName;
        communication.OnStatusChanged += HandleStatusChanged;
        // The lambdas read the events when they fire, so handlers attached to this class after
        // construction are still reached; ?. skips the call when none is attached.
        communication.OnError += (code, message) => OnError?.Invoke(code, message);
        communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public string DriverName { get; }
    public bool Connected { get; private set; }
    public bool OutOfSync { get; private set; }

    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ErrorDelegate OnError;
    public event Action<bool> OnConnectionChanged;
    public event Action<uint> OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public void Connect() => _communication.Connect();

    public void Close()
    {
        // Undeploy only when something was deployed and the link is up; an IOException is logged
        // so the link is still closed afterwards.
        if (_deployedSiteConfig != null && Connected)
        {
            try
            {
                _communication.UnDeploy();
            }
            catch (IOException e)
            {
                Log.Warn($"Undeploy failed: {e.Message}");
            }
        }
        _communication.Close();
    }

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // The configs are compared as serialized text: calling twice with an equal config contacts
        // the driver once, the second call returning here.
        var wanted = siteConfig.ToJson();
        if (wanted == _deployedSiteConfig)
        {
            return;
        }
        // If Deploy or UnDeploy throws, OutOfSync stays true and _deployedSiteConfig keeps the old
        // text, so the next call with the same config retries.
        OutOfSync = true;
        // An empty site list removes the deployment instead of deploying an empty config.
        if (siteConfig.Sites.Count == 0)
        {
            _communication.UnDeploy();
        }
        else
        {
            _communication.Deploy(siteConfig);
        }
        _deployedSiteConfig = wanted;
        OutOfSync = false;
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways) => disconnectedGateways.ForEach(_communication.Disconnect);

    public void LogExtraInfo() => _communication.LogExtraInfo();

    /// <summary>
    /// Each channel carries its site id and sends through this client's link.
    /// </summary>
    public ITextMessageCommunication Create(string siteId) =>
        Connected ? new VpnDriverControlChannel(this, siteId) : throw new IOException($"'{siteId}': not connected to {DriverName}.");

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);

    private void HandleStatusChanged(VpnDriverCommunicationStatus status)
    {
        // Every status other than Connected counts as disconnected.
        Connected = status == VpnDriverCommunicationStatus.Connected;
        if (!Connected)
        {
            // A new link starts with nothing deployed.
            _deployedSiteConfig = null;
        }
        OnConnectionChanged?.Invoke(Connected);
    }
}
