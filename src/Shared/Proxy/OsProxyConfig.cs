using Shared.Debug;

namespace Shared.Proxy;

/// <summary>Access to the OS per-user proxy settings.</summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();
    void SetOsProxyConfig(OsProxyConfig config);
}

/// <summary>For a machine without per-user proxy settings: reports none and applies nothing.</summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig config)
    {
    }
}

public class OsProxyServer
{
    public bool IsEnabled { get; init; }
    public string Server { get; init; }
    public int Port { get; init; }
}

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public OsProxyServer HttpProxy { get; init; } = new();
    public int TotalProxies { get; init; }
    /// <summary>Bypass list separated by ';'; "&lt;local&gt;" means plain host names.</summary>
    public string ProxyOverride { get; init; } = "";

    /// <summary>The PAC script at AutoConfigUrl when that is enabled, else none.</summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Log.Warn($"Unable to fetch the proxy auto-config script at '{AutoConfigUrl}': {e.Message}");
            return "";
        }
    }
}
