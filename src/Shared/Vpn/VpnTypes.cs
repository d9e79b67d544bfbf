namespace Shared.Vpn;

public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}

/// <summary>Errors of the TLS shim; the values are also the driver link's JSON-RPC error codes.</summary>
public enum VpnErrorCode
{
    None = 0,
    ConnectionFailed = 1,
    BadClientCertificate = 2,
    BadServerCertificate = 3,
    BadCACertificate = 4,
    ServerNameError = 5,
    CrlMissing = 6,
    CrlCertRevoked = 7
}

public static class VpnErrorCodeExtensions
{
    /// <summary>The gateway refused the client certificate, which a renewed certificate may mend.</summary>
    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;
}

/// <summary>The error a shim call hands back; None on success.</summary>
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;
    public string Message;

    public readonly string ToLogString() => $"{VpnErrorCode}: {Message}";
}

/// <summary>A device that a connected site reports back to.</summary>
public interface IVpnDevice
{
    string Ip4 { get; }
    string Ip6 { get; }
    void Connect();
    bool WritePacket(byte[] pkt, int len);
    void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode = null);
    void SendTo(string site, string msg);
}
