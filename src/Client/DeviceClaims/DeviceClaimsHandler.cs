using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>Builds the device claims token from this device's information. No device scripts are run here.</summary>
public class DeviceClaimsHandler(ISystemInformationProvider systemInformationProvider) : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    /// <summary>This device's claims changed since the token was made; the entitlements are to be renewed.</summary>
    public event Action DeviceClaimsNeedUpdate;

    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> download)
    {
        foreach (var claim in onDemandClaims ?? new List<OnDemandClaimContract>())
        {
            Log.Info($"On-demand claim '{claim}' is not supported on this device.");
        }
        var device = systemInformationProvider.DeviceInfo;
        var previous = DeviceClaimsToken?.ToString();
        DeviceClaimsToken = new DeviceClaimsToken
        {
            Claims = new Dictionary<string, object> { ["deviceId"] = device.DeviceId, ["hostname"] = device.Hostname, ["os"] = device.OsName }
        };
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);
        if (previous != null && previous != DeviceClaimsToken.ToString())
        {
            DeviceClaimsNeedUpdate?.Invoke();
        }
        return Task.CompletedTask;
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }
}
