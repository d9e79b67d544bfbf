/*
 * Keeps one live ControllerFetcher for the current controller and forwards each REST call to it,
 * throwing IOException while none is installed. Initialize and ReinitializeFetcher drop any old
 * fetcher, store the URL, API version and pinned CA, then connect a new one; the stored values let
 * the fetcher be rebuilt when the OverrideSrcIpProvider reports a new source address. The CA
 * itself is fetched through a throwaway fetcher built with no pinned CA.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The connection to one controller: a ControllerFetcher over a REST client pinned to the controller's CA,
/// leaving from the overriding source address when one is set.
/// </summary>
public class ControllerCoreApi
{
    private const int DefaultApiVersion = 1;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    private ControllerFetcher _fetcher;
    private string _caCertificate;
    /// <summary>
    /// Starts at 1 and changes only in ReinitializeFetcher; Initialize passes the current value
    /// back in, so a version chosen earlier survives a plain re-initialize.
    /// </summary>
    private int _apiVersion = DefaultApiVersion;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // The handler keeps running for every later source change, even after CleanUp, but does
        // nothing while no fetcher exists.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += HandleOverrideSrcUpdated;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl ControllerUrl { get; private set; }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        ReinitializeFetcher(controllerUrl, _apiVersion, caCertificate);
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        // Disposes the old fetcher before the fields change, so if Connect below throws, no
        // fetcher is left and IsInitialized is false while the new URL, version and CA are already
        // stored.
        CleanUp();
        ControllerUrl = controllerUrl;
        _apiVersion = apiVersion;
        _caCertificate = caCertificate;
        var fetcher = CreateFetcher(controllerUrl, caCertificate);
        fetcher.Connect();
        _fetcher = fetcher;
    }

    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string caCertificate)
    {
        // The source address and API version are read once here, so a change to either takes a new
        // fetcher; e.g. after ReinitializeFetcher with version 2, later fetchers all use version
        // 2.
        var rest = new RestFetcher(controllerUrl.Url, caCertificate, _connectionTimeout, _overrideSrcIpProvider.OverrideSrcIp, _apiVersion);
        return new ControllerFetcher(rest, controllerUrl.Url.Host);
    }

    private void HandleOverrideSrcUpdated()
    {
        if (ControllerUrl != null && _fetcher != null)
        {
            Log.Info($"Source address changed to '{_overrideSrcIpProvider.OverrideSrcIp}'; reconnecting to the controller.");
            var old = _fetcher;
            // Swapped in before the old fetcher is disposed, so the field is never null during the
            // switch and Fetcher doesn't throw.
            _fetcher = CreateFetcher(ControllerUrl, _caCertificate);
            old.Dispose();
        }
    }

    public void CleanUp()
    {
        // Clears the field before disposing, so later calls get the IOException from Fetcher
        // instead of a disposed fetcher; a second CleanUp does nothing.
        var fetcher = _fetcher;
        _fetcher = null;
        fetcher?.Dispose();
    }

    public void ResetConnection() => Fetcher.ResetConnection();

    /// <summary>The controller's CA, fetched before any CA is pinned; the caller checks its fingerprint.</summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // Built with a null CA and disposed on return; it is not connected first and never
        // replaces the current fetcher.
        using var fetcher = CreateFetcher(controllerUrl, null);
        return fetcher.GetCaCertificate();
    }

    /// <summary>
    /// Every forwarding member below, ResetConnection included, goes through this, so each throws
    /// IOException until Initialize succeeds and again after CleanUp.
    /// </summary>
    private ControllerFetcher Fetcher => _fetcher ?? throw new IOException("Not connected to a controller.");

    public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie) =>
        Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) => Fetcher.Authorize(claimsToken, deviceClaimsToken);

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password) => Fetcher.InitializeOtpSeed(claimsToken, providerId, password);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) => Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string radiusState, int extraTimeout) =>
        Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, extraTimeout);

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) => Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) => Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => Fetcher.SignVpnCertificate(claimsToken, publicKey);

    public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> names) => Fetcher.DownloadScripts(claimsToken, names);

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname) => Fetcher.UploadLogsAsync(claimsToken, zipPath, id, hostname);

    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);
}
