using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>Resolves a host name; throws SocketException when it cannot within the timeout (seconds).</summary>
    public static void Resolve(string host, int timeout, out IPHostEntry entry)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeout)))
        {
            throw new SocketException((int)SocketError.TimedOut);
        }
        entry = lookup.Result;
    }
}
