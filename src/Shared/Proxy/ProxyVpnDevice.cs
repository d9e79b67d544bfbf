/*
 * Connects VPN site deployments to a native proxy engine through SdpProxyWrapper calls on a handle
 * created in the constructor, whose run loop then blocks on a background thread. Deploy parses a
 * deployment, and Redeploy starts one connect thread per site; each thread registers its connected
 * tunnel as a native gateway with the site's routes, then Redeploy applies DNS and PAC settings.
 * Native callbacks carry GCHandle pointers back to the device or a site, so a gateway close
 * triggers a reconnect and control packets reach their site. Site statuses live in _sites under
 * its lock and are published through OnSiteStatusChanged. The _redeploying flag and a deploy
 * generation counter keep close callbacks and older connect threads from acting during a new
 * deployment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Implements IVpnDevice without packet I/O: Connect and WritePacket do nothing, and traffic
    /// goes through the native proxy's gateways instead.
    /// </summary>
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Per-site status entries keyed by site name; the object is also the lock for every status
        /// change and status event.
        /// </summary>
        private readonly Sites _sites = new();
        /// <summary>
        /// Holds only sites that have connected and been registered as native gateways, so a
        /// non-zero Count tells Redeploy's wait loop that at least one site is up.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
        /// <summary>
        /// Current parsed deployment; null means nothing is deployed. Redeploy's wait loop compares
        /// a captured copy with this field to detect a logout or a newer deployment.
        /// </summary>
        private VpnDeployment _vpnDeployment;
        /// <summary>
        /// Guards _redeploying; while it is set, VpnProxySiteClose does not reconnect and Restart
        /// returns without doing anything.
        /// </summary>
        private readonly object _redeployLock = new();
        private bool _redeploying;
        /// <summary>
        /// PAC script of the OS proxy settings read at construction, handed to the native proxy as
        /// its current script.
        /// </summary>
        private readonly string _currentPacScript = String.Empty;
        /// <summary>
        /// Native proxy handle from sdp_proxy_new; every wrapper call in this class takes it.
        /// </summary>
        private readonly IntPtr _proxyPtr;
        /// <summary>
        /// Last policy PAC script pushed to the native proxy, kept so an identical script is not
        /// sent again; it is cleared when the policy has no PAC URL.
        /// </summary>
        private string _enforcePacScript = String.Empty;
        private readonly Thread _sdpProxyThread;
        /// <summary>
        /// Static, so the static PAC callback can reach it; each construction replaces it.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;

        // these need to be saved for deploy after a session is restarted.
        private string _jsonDeployment;
        private string _p12;
        private string _ca;

        /// <summary>
        /// First non-null Ip4 and Ip6 among the deployment's sites, set by Redeploy and sent with
        /// every status event.
        /// </summary>
        private string _ip4;
        private string _ip6;

        private const string _debugName = "VPN Proxy Device";

        /// <summary>
        /// Static delegate fields keep these callbacks reachable for as long as native code may
        /// call them, because the garbage collector does not track a delegate once it has been
        /// marshalled to a native function pointer.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        /// <summary>
        /// True only while SdpProxyLoop is inside sdp_proxy_run; the finalizer stops and frees the
        /// native proxy only in that state.
        /// </summary>
        private bool _proxyRunning = false;
        /// <summary>
        /// Cleared by Logout when undeploying, which makes ReconnectSite return early and ends the
        /// connect loops; Redeploy sets it again.
        /// </summary>
        private bool _keepConnecting = true;
        // Each deploy or restart starts a new generation; connect threads of an older one stop.
        private int _deployGeneration;
        // Sites of the current deploy whose connection stopped for good.
        private int _abortedSites;

        /// <summary>
        /// DNS server added only when search domains exist, no default server was configured and an
        /// IPv4 address was allocated.
        /// </summary>
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        /// <summary>
        /// OS proxy settings read at construction, after any leftover self-pointing PAC URL is
        /// cleared; Logout restores them unless the policy PAC URL persists.
        /// </summary>
        private static OsProxyConfig _currentOsProxyConfig = null;
        /// <summary>
        /// Last non-empty PAC URL reported by the native proxy; Redeploy replays it once DNS setup
        /// is done.
        /// </summary>
        private static string _currentPacUrl = String.Empty;
        // Temporary disable pac update 'ProxyPacUpdated' when redeploy
        // new policy config. If the user do not specify its own PAC URL
        // i.e no persistence and OS PAC update is magaged by the policy.
        private static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// Order matters: the native proxy is created and configured (listen hosts, port ranges
        /// starting at listenPort and listenPacScriptPort with maxListenPorts slots, callbacks, PAC
        /// script, upstream and bypass rules), and only then does the run loop start on its own
        /// thread.
        /// </summary>
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // Keeps the device reachable as an IntPtr, which the native error callback receives as
            // its parameter.
            var proxyHandle = GCHandle.Alloc(this);
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current Log.Level is passed as an int; ProxyLog casts the level it receives back
            // to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(proxyHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            // A null argument is replaced by NullProxyAutoConfig, so later calls need no null
            // checks.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            // In the case where the client crashed with a PAC 
            // url pointing to itself, reset it to empty url
            // so that it won't hang with no proxy on startup
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") &&
                 _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {   
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            // Read after the reset above, so a PAC URL pointing at this proxy is not handed back
            // to the native proxy as the current script.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // An upstream proxy is set only when the HTTP proxy is enabled and it is the only
            // proxy configured; server "proxy.local" with port 8080 becomes "proxy.local:8080".
            if (_currentOsProxyConfig.HttpProxy.IsEnabled
                && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info($"Setting default proxy to use: {_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, $"{_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
            }
            // Example: an override of "*.corp;<local>;10.*" adds the two no-proxy patterns
            // "*.corp" and "10.*".
            if (!String.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // Typical regexps: *.bypass.example;127.*;169.254.*;172.16.*;192.168.*;10.*
                // we only care about patterns other than <local>
                foreach (var pattern in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    if (pattern != "<local>")
                    {
                        Log.Info($"Not using any proxy for hostnames or IPs matching: {pattern}");
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, pattern);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // A background thread, so it does not keep the process alive; SdpProxyLoop blocks
            // inside sdp_proxy_run until the proxy stops.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Runs only if the native loop is still running: it stops the loop, waits for the loop
        /// thread on the finalizer thread, then frees the native handle.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public string Ip6
        {
            get => _ip6;
        }

        public string Ip4
        {
            get => _ip4;
        }

        /// <summary>
        /// Read without taking _redeployLock.
        /// </summary>
        public bool IsRedeploying
        {
            get => _redeploying;
        }

        public void Connect()
        {
            // nothing to do.
        }

        /// <summary>
        /// Native control-packet callback; param is the GCHandle of the VpnProxySite allocated in
        /// ConnectSite. The len bytes at buf are copied into a managed array before the site
        /// handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            var site = (VpnProxySite)GCHandle.FromIntPtr(param).Target;
            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            var pkt = new byte[len];
            Marshal.Copy(buf, pkt, 0, len);
            site.HandleControlPacket(pkt, len, true);
        }

        /// <summary>
        /// Native gateway-close callback; param is the device's GCHandle from ConnectSite. Closes
        /// during a redeploy are ignored, and so are ids no longer registered; otherwise the site
        /// is reported down and reconnected on the calling thread, which ReconnectSite can block
        /// for about 550 ms.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                var dev = (ProxyVpnDevice)GCHandle.FromIntPtr(param).Target;
                var site = dev.GetProxySiteByVpnId(id);
                if (!dev.IsRedeploying && site != null)
                {
                    Log.Info($"Vpn Site '{site.Name}' closed. Reconnecting.");
                    dev.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    dev.ReconnectSite(site);
                }
            }
        }

        /// <summary>
        /// The param value is not used; only the message is logged.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
        }

        /// <summary>
        /// Maps the native int level back to LogLevel; null messages are logged as empty text, and
        /// an unknown level is logged as a warning that includes the message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog($"Invalid Log Level. Message: {message}"));
                    break;
            }
        }

        /// <summary>
        /// The URL is stored even while updates are disabled, so Redeploy can replay it afterwards;
        /// an empty URL is ignored, which makes a replay with nothing stored a no-op.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!String.IsNullOrEmpty(pacurl))
            {
                // Recorded before the disabled check, so the latest URL is kept during a redeploy.
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info($"Updating per-user proxy settings to PAC Url: {pacurl}");
                    OsProxyConfig newProxyConfig = new OsProxyConfig()
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true
                    };
                    _proxyAutoConfig.SetOsProxyConfig(newProxyConfig);
                }
            }
        }

        /// <summary>
        /// Linear search by native gateway id under the dictionary lock; returns null once the site
        /// has been removed, for example after a redeploy cleared the list.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var kvp in _vpnProxySites)
                {
                    if (kvp.Value.ProxySiteId == id)
                    {
                        return kvp.Value;
                    }
                }
            }
            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Does nothing when no deployment is active. ConvertToSiteStatus can yield several
        /// entries; each overwrites its key, and one event carrying all statuses is raised while
        /// the lock is held.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode = null)
        {
            if (_vpnDeployment == null)
            {
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                var statuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode);
                foreach (var site_status in statuses)
                {
                    _sites.Statuses[site_status.Key] = site_status.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Runs Redeploy on the caller's thread, so the call blocks until one site connects, all
        /// sites abort or the deployment is replaced. A null JSON, certificate or CA makes it log
        /// and return.
        /// </summary>
        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn($"Got bad deployment {deploymentJson} * {ca}");
                return;
            }

            // Cheap check on the raw strings, so an unchanged deployment is not parsed again.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                // No changed.
                return;
            }
            var vpnDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
            // Second check on the parsed object, so JSON that differs only in formatting but is
            // equal, with the same certificates, is also skipped.
            if (vpnDeployment.Equals(_vpnDeployment) && p12 == _p12 && ca == _ca)
            {
                return;
            }
            lock (_redeployLock)
            {
                _redeploying = true;
            }
            try
            {
                // Stored before Redeploy because the connect threads read _p12, _ca and
                // _vpnDeployment from these fields.
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = vpnDeployment;
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // The masked copy is only logged. Trace: "claimsToken":"abc" matches the quoted name,
            // [^"]* takes the colon, then the quoted value, and the result is "claimsToken":"*".
            // The unmasked message is what is sent.
            var json = Regex.Replace(contract.ToJson(), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            var writeSucceded = false;
            // This shares the lock taken by Logout on the deployment's site list, so a send cannot
            // overlap a site teardown. A site that is not registered, or a send after logout,
            // reports the error like a failed write.
            lock (_vpnDeployment?.Sites ?? new List<VpnSite>())
            {
                VpnProxySite vpnProxySite;
                lock (_vpnProxySites)
                {
                    _vpnProxySites.TryGetValue(contract.SiteId, out vpnProxySite);
                }
                Log.Debug($"SendToServer / {vpnProxySite?.Name} : {json}");
                // A missing site or a failed SendTo leaves writeSucceded false, which raises
                // OnControlChannelErrorReceived below.
                writeSucceded = vpnProxySite?.SendTo(contract.Message.ToJson()) == true;
            }
            if (!writeSucceded)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Reply path: the site's reply text is parsed as JSON and raised to listeners under the
        /// given site name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug($"SendTo reply {msg}");
            var message = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, message);
        }

        /// <summary>
        /// Returns at once, and a call during a running deploy or restart is dropped. With undeploy
        /// false, Logout only logs, so the teardown happens in Redeploy, which resets the native
        /// proxy and closes existing tunnels. newSites false keeps the current status entries.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }
            var t = new Thread(() =>
            {
                try
                {
                    Logout(undeploy: false);
                    Thread.Sleep(1000);
                    Redeploy(newSites: false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            t.Start();
        }

        /// <summary>
        /// Only undeploy true has an effect. Clearing the stored deployment and certificates means
        /// the next Deploy always redeploys, and clearing _keepConnecting stops pending reconnects.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            if (undeploy && _vpnDeployment != null)
            {
                VpnDeployment deployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;
                // Same lock as SendToServer, so no control message is sent while gateways are
                // being removed.
                lock (deployment?.Sites)
                {
                    Log.Debug($"Sites Logout");
                    foreach (var site in deployment?.Sites ?? new List<VpnSite>())
                    {
                        // Only sites that connected have an entry; for each, the native gateway is
                        // removed first, followed by a 500 ms pause, before the site logs out and
                        // closes its tunnel.
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            VpnProxySite proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                        }
                    }
                }
                // Listeners get every site as disconnected before the entries are cleared, so the
                // next status event starts from an empty set.
                MarkAllSitesDown();
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    _vpnProxySites.Clear();
                }
                // With the persist flag and a policy PAC URL, the OS keeps that URL; otherwise the
                // settings captured at construction are restored.
                if (deployment.ProxyAutoConfigUrlPersist && !String.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
                {
                    Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{deployment.ProxyAutoConfigUrl}'");
                    OsProxyConfig pacConfig = new OsProxyConfig()
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = deployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(pacConfig);
                }
                else
                {
                    Log.Info($"Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Clears host, IP and NAT mode on each entry, sets it to "disconnected" and raises a
        /// single event while the lock is held.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var kvp in _sites.Statuses)
                {
                    kvp.Value.Host = null;
                    kvp.Value.Ip = null;
                    kvp.Value.NatMode = null;
                    kvp.Value.Status = "disconnected";
                    kvp.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Steps: rebuild status entries when newSites is true, start a new generation, reset
        /// native state and close old tunnels, start a connect thread per site, wait for the first
        /// connection, then apply DNS and PAC settings.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }
            var deployment = _vpnDeployment;
            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string allocatedIp4 = null;
            string allocatedIp6 = null;

            // Incrementing the generation ends the loops of connect threads from the previous
            // deploy, and _abortedSites starts again from zero against this deployment's site
            // count.
            _keepConnecting = true;
            Interlocked.Increment(ref _deployGeneration);
            _abortedSites = 0;
            // Native routes, DNS and gateways from the previous deployment are cleared so they do
            // not mix with the new ones, and their tunnels are closed. Their close callbacks are
            // ignored because a redeploy is running.
            if (_vpnProxySites.Count > 0)
            {
                // reset locals so that a new routes are not mixed with
                // the old ones.
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                foreach (var proxySite in _vpnProxySites.Values)
                {
                    proxySite.CloseTunnel(false);
                }
                _vpnProxySites.Clear();
            }
            foreach (var site in _vpnDeployment.Sites)
            {
                allocatedIp4 = allocatedIp4 ?? site.Ip4;
                allocatedIp6 = allocatedIp6 ?? site.Ip6;
                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                var vpnProxySite = new VpnProxySite(site, this);
                ReconnectSite(vpnProxySite);
                _ip4 = allocatedIp4;
                _ip6 = allocatedIp6;
            }
            Log.Info($"Allocated IPv4: {_ip4} IPv6: {_ip6}");

            #region Wait for sites connect
            // While this flag is set, PAC URLs reported by the native proxy are only recorded and
            // the OS settings stay unchanged.
            _proxyPacUpdateDisabled = true;
            var wait = true;
            // This loop returns once a site has connected and registered itself in _vpnProxySites,
            // or no site can connect any more; a logout or another deployment meanwhile ends it.
            do
            {
                // The wait ends once any site is registered or every site has aborted; with 3
                // sites, 2 aborted and none connected it keeps waiting, and with 3 aborted it
                // stops. The loop always sleeps at least once.
                lock (_vpnProxySites)
                {
                    wait = _vpnProxySites.Count == 0 && _abortedSites < deployment.Sites.Count;
                }
                Thread.Sleep(500);
            } while (wait && deployment == _vpnDeployment);
            // A logout or newer deployment during the wait leaves DNS and PAC setup to that
            // deployment.
            if (deployment != _vpnDeployment)
            {
                return;
            }
            #endregion

            #region Apply Dns Configurations
            bool hasDnsRewrites = false, hasSearchDomains = false;
            var dnsServers = new List<string>();
            var dnsRewrites = new List<string>();
            // Only IPv4 servers (no ':') are added, and only when an IPv4 address was allocated;
            // IPv6 entries are skipped.
            foreach (var ip in _vpnDeployment.DnsServers ?? [])
            {
                if (ip.IndexOf(':') == -1 && _ip4 != null)
                {
                    // IPv4 DNS
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, ip);
                    dnsServers.Add(ip);
                    Log.Info($"Default DNS Server: {ip}");
                }
            }

            foreach (var dns in _vpnDeployment.SearchDomains ?? [])
            {
                var srv = string.Empty;
                var domain = dns;
                if (dns.StartsWith("dns.server."))
                {
                    hasDnsRewrites = true;
                    var begin = "dns.server.".Length;
                    // The IPv4 form needs four dots after the address start, which the counting
                    // loop below finds.
                    if (dns.IndexOf(':', begin) == -1)
                    {
                        var end = 0;
                        var off = begin;
                        while (end < 4 && (off = dns.IndexOf('.', off + 1)) != -1)
                        {
                            end++;
                        }
                        domain = dns.Substring(off + 1);
                        srv = dns.Substring(begin, off - begin);
                        // The whole original entry goes into the rewrite list, not just its parts.
                        dnsRewrites.Add(dns);
                    }
                    else // IPv6
                    {
                        // IPv6 form: the first dot ends the address, so "dns.server.fd00::53.corp"
                        // gives srv "fd00::53" and domain "corp"; an entry with no dot is logged
                        // and skipped.
                        var end = dns.IndexOf('.', begin);
                        if (end != -1)
                        {
                            domain = dns.Substring(end + 1);
                            srv = dns.Substring(begin, end - begin);
                            dnsRewrites.Add(dns);
                        }
                        else
                        {
                            domain = string.Empty;
                            Log.Warn($"Invalid DNS Search Domain: {dns}");
                        }
                    }
                }
                // "default" with an embedded server makes that server a default DNS server, and
                // "nxdomain" with a server is not added as a domain. A plain entry has an empty
                // srv, so even "default" becomes a search domain.
                if (domain != string.Empty)
                {
                    if (domain == "default" && srv != string.Empty)
                    {
                        Log.Info($"Found special DNS domain .default");
                        Log.Info($"Default DNS Server: {srv}");
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, srv);
                        dnsServers.Add(srv);
                    }
                    else if (domain == "nxdomain" && srv != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        hasSearchDomains = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domain);
                        if (srv != string.Empty)
                        {
                            Log.Info($"DNS Server {srv} will be used for Domain: {domain}");
                        }
                        else
                        {
                            Log.Info($"DNS Domain {domain} added");
                        }
                    }
                }
            }

            // Applies only when search domains were added, no server came from DnsServers or a
            // ".default" entry, and IPv4 is allocated.
            if (dnsServers.Count == 0 & hasSearchDomains && _ip4 != null)
            {
                Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                dnsServers.Add(_dnsPolicyFallbackServer);
            }
            // Comma-joined lists; the rewriter is set up only if at least one "dns.server." entry
            // was seen, and it receives every server added above.
            var dnsServer = String.Join(",", dnsServers);
            var dnsRewrite = String.Join(",", dnsRewrites);
            if (hasDnsRewrites)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServer, dnsRewrite);
            }
            #endregion
            // Updates are enabled again, and the URL recorded during the wait is applied to the OS
            // settings now.
            _proxyPacUpdateDisabled = false;
            ProxyPacUpdated(_currentPacUrl);

            #region Setup PAC Url with Clientless Access Script
            // The policy PAC URL only changes the native proxy's current PAC script here, not the
            // OS settings, and only when the derived script differs from the last one pushed.
            if (!String.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info($"Using Proxy Auto Config URL from policy: {_vpnDeployment.ProxyAutoConfigUrl}");
                OsProxyConfig pacConfig = new OsProxyConfig()
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                string pacScript = pacConfig.GetProxyAutoConfigScript();
                Log.Debug($"Pac File Content {pacScript}");
                if (_enforcePacScript != pacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScript);
                    _enforcePacScript = pacScript;
                }
            }
            else
            {
                _enforcePacScript = String.Empty;
            }
            #endregion
        }

        /// <summary>
        /// Returns after an undeploying Logout. A site with a registered gateway id (not -1) has
        /// its gateway removed and its tunnel closed first. The caller then waits 50 ms per site,
        /// so Redeploy spends at least 500 ms on ten sites.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                return;
            }

            if (site.ProxySiteId != -1) 
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info($"Reconnecting to Site: '{site.Name}'");
            }
            // A background thread, so pending connect loops do not keep the process alive.
            var t = new Thread(() => { ConnectSite(site); });
            t.IsBackground = true;
            t.Start();
            Thread.Sleep(50);
        }

        /// <summary>
        /// Retries until it connects, the connection is fatal, an undeploying Logout happens or a
        /// newer generation starts. On success it registers the site with the native proxy, which
        /// ends Redeploy's wait, and adds the site's routes.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            // Captured when the thread starts; a later Redeploy or Restart increments the counter,
            // which ends this loop.
            var generation = _deployGeneration;
            if (_vpnDeployment == null)
            {
                Log.Info($"Deployment had been aborted. Aborting connection to site {site.Name}");
                return;
            }

            while (_keepConnecting && generation == _deployGeneration)
            {
                var err = site.Connect(_p12, _ca);
                if (err == VpnErrorCode.None)
                {
                    Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");
                    // The site handle becomes the control-packet callback's parameter, and the
                    // device handle becomes the close callback's parameter, which
                    // VpnProxySiteClose uses to find the device.
                    var siteHandle = GCHandle.Alloc(site);
                    var proxyHandle = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                                           _proxyPtr,
                                           site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "",
                                           site.Tunnel,
                                           vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle),
                                           vpnCloseCallback, GCHandle.ToIntPtr(proxyHandle)
                                        );
                    Log.Info($"Site '{site.Name}' registered in SdpProxy");
                    // Registering the site here is what releases Redeploy's wait loop.
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info($"Registering routes for '{site.Name}'");
                    foreach (var fwd in site.Routes)
                    {
                        var route = fwd.Split('/');
                        if ((route[0].IndexOf(':') == -1 && site.Ip4 != null) || 
                            (route[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, fwd);
                            Log.Debug($"Site '{site.Name}' Static route: {fwd}");
                        }
                    }

                    foreach (var fwd in site.ExcludedRoutes)
                    {
                        var route = fwd.Split('/');
                        if ((route[0].IndexOf(':') == -1 && site.Ip4 != null) || 
                            (route[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, fwd);
                            Log.Debug($"Site '{site.Name}' Excluded route: {fwd}");
                        }
                    }

                    // Dynamic routes go through AddSiteRoute, just like static routes.
                    foreach (var fwd in site.DynamicRoutes)
                    {
                        var route = fwd.Split('/');
                        if ((route[0].IndexOf(':') == -1 && site.Ip4 != null) || 
                            (route[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, fwd);
                            Log.Debug($"Site '{site.Name}' Dynamic route: {fwd}");
                        }
                    }
                    return;
                }

                // Certificate, CRL and server-name errors are treated as fatal; any other error is
                // retried every 2 seconds.
                if (err != VpnErrorCode.BadClientCertificate &&
                    err != VpnErrorCode.BadServerCertificate &&
                    err != VpnErrorCode.BadCACertificate &&
                    err != VpnErrorCode.ServerNameError &&
                    err != VpnErrorCode.CrlMissing &&
                    err != VpnErrorCode.CrlCertRevoked)
                {
                    Thread.Sleep(2000);
                    continue;
                }
                Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                // Counted so Redeploy stops waiting once every site of the deployment has aborted.
                Interlocked.Increment(ref _abortedSites);
                break;
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                // route must have the form "address/prefix". Without a '/', r[1] throws
                // IndexOutOfRangeException.
                var r = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, r[0], r[1], siteId);
            }
        }

        /// <summary>
        /// Same "address/prefix" form and null-handle check as AddSiteRoute.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var r = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, r[0], r[1], siteId);
            }
        }

        /// <summary>
        /// Takes the address and prefix from the same "address/prefix" form used when adding the
        /// route.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var r = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, r[0], r[1], siteId);
            }
        }

        /// <summary>
        /// Takes the address and prefix from the same "address/prefix" form used when adding the
        /// excluded route.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var r = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, r[0], r[1], siteId);
            }
        }

        private void SdpProxyLoop()
        {
            // A non-zero result from the run loop is logged; the process goes on.
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                {
                    Log.Error("SdpProxy Aborted!");
                }
            }
            // Cleared after sdp_proxy_run returns, so the finalizer does not stop a loop that has
            // already ended.
            _proxyRunning = false;
        }

        /// <summary>
        /// Raised while _sites is locked, so handlers run with that lock held.
        /// </summary>
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    }
}
