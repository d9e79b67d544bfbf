using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.DeviceClaims;

/// <summary>This machine's identity: a device id derived from the OS machine id (or the host name), the host name and the OS.</summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    private const string MachineIdFile = "/etc/machine-id";

    public DeviceInfo DeviceInfo { get; } = new()
    {
        DeviceId = Crypto.ComputeSha256Hash(File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : Environment.MachineName),
        Hostname = Environment.MachineName,
        OsName = RuntimeInformation.OSDescription,
        OsVersion = Environment.OSVersion.Version.ToString()
    };

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    public IEnumerable<string> GetFilteredDnsSuffixes() => GetFilteredNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
        .Select(adapter => adapter.GetIPProperties().DnsSuffix)
        .Where(suffix => !string.IsNullOrEmpty(suffix))
        .Distinct();
}
