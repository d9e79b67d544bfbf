using System.Net.NetworkInformation;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>What identifies this device to the controller.</summary>
public class DeviceInfo
{
    public string DeviceId { get; init; }
    public string Hostname { get; init; }
    public string OsName { get; init; }
    public string OsVersion { get; init; }
}

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    /// <summary>This machine's network adapters, without loopback and tunnel adapters.</summary>
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    /// <summary>The DNS suffixes of the adapters that are up.</summary>
    IEnumerable<string> GetFilteredDnsSuffixes();

    /// <summary>A web client's device is the browser's: its locale, OS and device id.</summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}

/// <summary>Runs the device claims the controller asks for and holds the resulting token.</summary>
public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> download);
    void CleanUp();
}
