// Stand-in for the native SDP proxy engine (a device-level HTTP proxy that is not rebuilt here). It keeps
// the settings, gateways, routes, excluded routes and DNS settings it is given, reads each added gateway's
// tunnel and hands its 0xFA control packets to the control callback and the tunnel's loss to the close
// callback, and closes the tunnel of each gateway it removes; run blocks until stop and reports a PAC URL.
// It proxies no user traffic and serves no PAC.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long gatewayId, IntPtr buffer, int length, IntPtr param);

    public delegate void VpnCloseCallback(long gatewayId, IntPtr param);

    public delegate void ProxyLogCallback(string message, int level);

    public delegate void ProxyErrorCallback(string message, IntPtr param);

    public delegate void ProxyPacCallback(string pacUrl);

    private sealed class Gateway
    {
        public uint Tunnel;
        public VpnCtrlCallback Control;
        public IntPtr ControlParam;
        public VpnCloseCallback Close;
        public IntPtr CloseParam;
        public volatile bool Removed;
    }

    private sealed class Proxy
    {
        public string ListenHost, PacListenHost, CurrentPacScript, DefaultProxy, DnsServersCsv, DnsRewritesCsv;
        public ushort FirstPort, FirstPacPort;
        public ProxyLogCallback Log;
        public int LogLevel;
        public ProxyPacCallback Pac;
        public readonly List<string> NoProxyPatterns = new();
        public readonly ConcurrentDictionary<long, Gateway> Gateways = new();
        public readonly HashSet<(string Address, string Prefix, long Gateway)> Routes = new();
        public readonly HashSet<(string Address, string Prefix, long Gateway)> ExcludedRoutes = new();
        public readonly List<string> DnsServers = new();
        public readonly List<string> SearchDomains = new();
        public readonly ManualResetEventSlim Stopped = new();

        public void Write(LogLevel level, string message)
        {
            if ((int)level >= LogLevel)
            {
                Log?.Invoke(message, (int)level);
            }
        }
    }

    private static long _lastGatewayId;

    private static Proxy Get(IntPtr proxy) => (Proxy)GCHandle.FromIntPtr(proxy).Target;

    public static IntPtr sdp_proxy_new() => GCHandle.ToIntPtr(GCHandle.Alloc(new Proxy()));

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) => Get(proxy).ListenHost = host;

    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) => Get(proxy).PacListenHost = host;

    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort firstPort, sbyte count) => Get(proxy).FirstPort = firstPort;

    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort firstPort, sbyte count) => Get(proxy).FirstPacPort = firstPort;

    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level)
    {
        var p = Get(proxy);
        p.Log = callback;
        p.LogLevel = level;
    }

    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param)
    {
    }

    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) => Get(proxy).Pac = callback;

    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script) => Get(proxy).CurrentPacScript = script;

    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script) => Get(proxy).CurrentPacScript = script;

    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort) => Get(proxy).DefaultProxy = hostAndPort;

    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string pattern) => Get(proxy).NoProxyPatterns.Add(pattern);

    /// <summary>Reports the PAC URL, then blocks until stopped; 0 means a normal stop.</summary>
    public static int sdp_proxy_run(IntPtr proxy)
    {
        var p = Get(proxy);
        p.Write(LogLevel.Info, $"Proxy on {p.ListenHost}:{p.FirstPort}");
        p.Pac?.Invoke($"http://{p.PacListenHost}:{p.FirstPacPort}/sdp_proxy_pac_{Environment.ProcessId}.pac");
        p.Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(IntPtr proxy) => Get(proxy).Stopped.Set();

    public static void sdp_proxy_free(IntPtr proxy)
    {
        sdp_proxy_reset(proxy);
        GCHandle.FromIntPtr(proxy).Free();
    }

    public static void sdp_proxy_reset(IntPtr proxy)
    {
        var p = Get(proxy);
        foreach (var gateway in p.Gateways.Values)
        {
            gateway.Removed = true;
        }
        p.Gateways.Clear();
        lock (p)
        {
            p.Routes.Clear();
            p.ExcludedRoutes.Clear();
            p.DnsServers.Clear();
            p.SearchDomains.Clear();
            p.DnsServersCsv = p.DnsRewritesCsv = null;
        }
    }

    /// <summary>Takes over a shim tunnel: its control packets go to control, its loss to close.</summary>
    public static long sdp_proxy_add_gateway(IntPtr proxy, string siteName, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback control, IntPtr controlParam, VpnCloseCallback close, IntPtr closeParam)
    {
        var p = Get(proxy);
        var id = Interlocked.Increment(ref _lastGatewayId);
        var gateway = new Gateway { Tunnel = tunnel, Control = control, ControlParam = controlParam, Close = close, CloseParam = closeParam };
        p.Gateways[id] = gateway;
        p.Write(LogLevel.Debug, $"Gateway {id} of site '{siteName}' uses tunnel {tunnel} ({ip4} {ip6})");
        new Thread(() => ReadTunnel(p, id, gateway)) { IsBackground = true, Name = $"tunnel {tunnel}" }.Start();
        return id;
    }

    private static void ReadTunnel(Proxy proxy, long id, Gateway gateway)
    {
        while (!gateway.Removed)
        {
            var record = SslWrapper.ReadRecord(gateway.Tunnel);
            if (record == null)
            {
                break;
            }
            if (record[0] != 0xFA || gateway.Removed)
            {
                continue;
            }
            var buffer = Marshal.AllocHGlobal(record.Length);
            try
            {
                Marshal.Copy(record, 0, buffer, record.Length);
                gateway.Control(id, buffer, record.Length, gateway.ControlParam);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        if (!gateway.Removed && proxy.Gateways.TryRemove(id, out _))
        {
            proxy.Write(LogLevel.Info, $"Tunnel of gateway {id} closed");
            gateway.Close(id, gateway.CloseParam);
        }
    }

    public static void sdp_proxy_del_gateway(IntPtr proxy, long id)
    {
        var p = Get(proxy);
        if (p.Gateways.TryRemove(id, out var gateway))
        {
            gateway.Removed = true;
            SslWrapper.shim_disconnect(gateway.Tunnel);
        }
        lock (p)
        {
            p.Routes.RemoveWhere(route => route.Gateway == id);
            p.ExcludedRoutes.RemoveWhere(route => route.Gateway == id);
        }
    }

    public static void sdp_proxy_add_route(IntPtr proxy, string address, string prefix, long id) => Change(proxy, p => p.Routes.Add((address, prefix, id)));

    public static void sdp_proxy_del_route(IntPtr proxy, string address, string prefix, long id) => Change(proxy, p => p.Routes.Remove((address, prefix, id)));

    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefix, long id) => Change(proxy, p => p.ExcludedRoutes.Add((address, prefix, id)));

    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string address, string prefix, long id) => Change(proxy, p => p.ExcludedRoutes.Remove((address, prefix, id)));

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string ip) => Change(proxy, p => p.DnsServers.Add(ip));

    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain) => Change(proxy, p => p.SearchDomains.Add(domain));

    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string serversCsv, string rewritesCsv) => Change(proxy, p =>
    {
        p.DnsServersCsv = serversCsv;
        p.DnsRewritesCsv = rewritesCsv;
    });

    private static void Change(IntPtr proxy, Action<Proxy> change)
    {
        var p = Get(proxy);
        lock (p)
        {
            change(p);
        }
    }
}
