/*
 * Holds the client's runtime settings: user-set flags, a client type fixed at initialization, the
 * setup object, update progress state and the last profile switch. Multi-user support is decided
 * once, when the object is built, by calling the native shim. The setup and update-state
 * references cannot be replaced afterwards; only their contents can change.
 */
using System;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{
    public AppSettings(Setup setup)
    {
        // Evaluated once here; the getter below only returns this stored result.
        IsMultiUser = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
        Setup = setup;
        UpdateClientData = new UpdateClientData();
    }
    
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool PinCaching { get; set; }
    public ClientType ClientType { get; init; }
    public bool IsMultiUser { get; }
    public string CryptoKey { get; set; }
    public bool NoIntroMessage { get; set; }
    public string BrowserHost { get; set; }
    public Setup Setup { get; }

    public UpdateClientData UpdateClientData { get; }

    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();

    public override string ToString()
    {
        return $"AutoStart: {AutoStart}, ClientType: {ClientType}";
    }
}

public class UpdateClientData
{
    public bool HasPendingVersionUpdate { get; set; }
    public bool IsClientUpdating { get; set; }
    public bool IsDownloading { get; set; }
    public bool HasError { get; set; }
    public string ErrorMessage { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }
    public string UpdateLink { get; set; }
}

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}
