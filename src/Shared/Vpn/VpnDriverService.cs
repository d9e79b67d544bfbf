using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Proxy;
using StreamJsonRpc;

namespace Shared.Vpn;

/// <summary>
/// The VPN driver, run in this process: each link it opens is one end of an in-memory text link whose
/// other end it serves with JSON-RPC, mapping the client's requests onto one proxy device and the
/// device's events back as notifications.
/// </summary>
public sealed class VpnDriverService : ITextCommunicationFactory
{
    private readonly ProxyVpnDevice _device;
    private readonly List<JsonRpc> _clients = new();
    private readonly HashSet<string> _rejectedSites = new();
    private readonly object _undeployLock = new();
    private object[] _status;

    public VpnDriverService(IProxyAutoConfig proxyAutoConfig = null)
    {
        _device = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += (siteId, message) => Notify("send-to", "staticid", siteId, message);
        _device.OnControlChannelErrorReceived += siteId => Notify("send-to-error", "staticid", siteId);
    }

    public ITextMessageCommunication Create()
    {
        var (client, driver) = TextMessagePipe.CreatePair();
        var stream = driver.AsStream("VpnDriver");
        var formatter = new SystemTextJsonFormatter();
        formatter.JsonSerializerOptions.IncludeFields = true;
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandlerWrapper(stream, stream, formatter), new Requests(this))
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("VpnDriver")
        };
        rpc.Disconnected += (_, _) =>
        {
            lock (_clients)
            {
                _clients.Remove(rpc);
            }
            driver.Dispose();
        };
        lock (_clients)
        {
            _clients.Add(rpc);
        }
        rpc.StartListening();
        return client;
    }

    private void Notify(string method, params object[] arguments)
    {
        JsonRpc[] clients;
        lock (_clients)
        {
            clients = _clients.ToArray();
        }
        foreach (var client in clients)
        {
            _ = client.NotifyAsync(method, arguments);
        }
    }

    private void HandleSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Dictionary<string, SiteStatus> statuses;
        lock (sites)
        {
            statuses = new Dictionary<string, SiteStatus>(sites.Statuses);
        }
        _status = [statuses, ip4, ip6];
        Notify("status", _status);
        // A refused client certificate is reported once per site, as the error the client renews it on. A site
        // that is not up has lost the tunnel its control channel ran on, so that channel ends: its gateway logs
        // in again on the tunnel the site comes up on.
        foreach (var (site, status) in statuses)
        {
            bool firstTime;
            lock (_rejectedSites)
            {
                firstTime = status.VpnErrorCode.IsBadClientCertificate() ? _rejectedSites.Add(site) : _rejectedSites.Remove(site) && false;
            }
            if (firstTime)
            {
                Notify("error", status.VpnErrorCode, $"Site '{site}' refused the client certificate.");
            }
            if (status.Status != "up")
            {
                Notify("send-to-error", "staticid", site);
            }
        }
    }

    private sealed class Requests(VpnDriverService service)
    {
        [JsonRpcMethod("hello")]
        public void Hello()
        {
            if (service._status != null)
            {
                service.Notify("status", service._status);
            }
        }

        /// <summary>
        /// Answered at once: the device connects the sites on its own thread and waits there until one is up,
        /// reporting their statuses meanwhile. A later deploy is not held up by one that waits.
        /// </summary>
        [JsonRpcMethod("deploy")]
        public void Deploy(SiteConfig siteConfig)
        {
            var deployment = SiteConfigToDeploy.ConvertToDeployment(siteConfig);
            new Thread(() =>
            {
                try
                {
                    // An undeploy still tearing the sites down finishes first.
                    lock (service._undeployLock)
                    {
                    }
                    service._device.Deploy(deployment, siteConfig.Certificate, siteConfig.CaCertificate);
                }
                catch (Exception e)
                {
                    Log.Error($"Deploy failed: {e}");
                    service.Notify("error", VpnErrorCode.ConnectionFailed, e.Message);
                }
            }) { IsBackground = true }.Start();
        }

        [JsonRpcMethod("undeploy")]
        public void UnDeploy()
        {
            lock (service._undeployLock)
            {
                service._device.Logout();
            }
        }

        [JsonRpcMethod("disconnect")]
        public void Disconnect(JsonElement disconnectedGateway)
        {
            Log.Info($"Reconnecting the sites, {disconnectedGateway} is disconnected.");
            service._device.Restart();
        }

        [JsonRpcMethod("send-to")]
        public void SendTo(VpnDriverControlChannelMessageContract contract) => service._device.SendToServer(contract);

        [JsonRpcMethod("setloglevel")]
        public int SetLogLevel(string logLevel)
        {
            if (!Enum.TryParse<LogLevel>(logLevel, out var level))
            {
                return 1;
            }
            Log.Level = level;
            return 0;
        }

        [JsonRpcMethod("log-extra-info")]
        public void LogExtraInfo() => Log.Info($"VPN driver: ip4 {service._device.Ip4}, ip6 {service._device.Ip6}, redeploying {service._device.IsRedeploying}.");
    }
}
