using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.DeviceClaims;

/// <summary>This machine's identity: a device id derived from the OS machine id (or the host name), the host name and the OS.</summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    private const string MachineIdFile = "/etc/machine-id";

    public DeviceInfo DeviceInfo { get; private set; } = new()
    {
        DeviceId = Crypto.ComputeSha256Hash(File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : Environment.MachineName),
        Hostname = Environment.MachineName,
        OsName = RuntimeInformation.OSDescription,
        OsVersion = Environment.OSVersion.Version.ToString()
    };

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        DeviceInfo = new DeviceInfo { DeviceId = deviceId, Hostname = DeviceInfo.Hostname, OsName = os, OsVersion = DeviceInfo.OsVersion };
    }

    public virtual IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    public virtual IEnumerable<string> GetFilteredDnsSuffixes() => GetFilteredNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
        .Select(adapter => adapter.GetIPProperties().DnsSuffix)
        .Where(suffix => !string.IsNullOrEmpty(suffix))
        .Distinct();
}
