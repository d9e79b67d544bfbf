/*
 * Exposes the calls the driver makes over JSON-RPC, each under the method name in its attribute,
 * and passes each one straight to the matching handler on VpnDriverCommunication. The attribute
 * strings must match the names the driver sends; a renamed one leaves that call unhandled.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>The calls the VPN driver makes to the client, handed to VpnDriverCommunication.</summary>
public class VpnDriverRpcService(VpnDriverCommunication communication)
{
    [JsonRpcMethod("hello")]
    public void Hello() => communication.HandleHello();

    [JsonRpcMethod("pause")]
    public void PauseResume(bool pause) => communication.HandlePauseResume(pause);

    [JsonRpcMethod("network-idle")]
    public void NetworkIdleStatus(uint secondsIdle) => communication.HandleNetworkIdleStatus(secondsIdle);

    [JsonRpcMethod("log")]
    public void OnLog(string logMessage) => communication.HandleOnLogDelegate(logMessage);

    [JsonRpcMethod("error")]
    public void Error(VpnErrorCode code, string message) => communication.HandleError(code, message);

    [JsonRpcMethod("status")]
    public void OnStatus(Dictionary<string, SiteStatus> sites, string ip4, string ip6) => communication.HandleOnStatusDelegate(sites, ip4, ip6);

    /// <summary>
    /// The id of the send-to call is passed on with the site id; the message stays an untyped
    /// object here and is interpreted by the communication.
    /// </summary>
    [JsonRpcMethod("send-to")]
    public void OnSendTo(string id, string siteId, object message) => communication.HandleOnSendToMessage(id, siteId, message);

    [JsonRpcMethod("send-to-error")]
    public void OnSendToError(string id, string siteId) => communication.HandleOnSendToError(id, siteId);
}
