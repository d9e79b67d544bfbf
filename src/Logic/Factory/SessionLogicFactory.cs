/*
 * Creates the session of a profile. Each session gets its own new token provider, certificate
 * provider, device claims handler, controller API and login API, so sessions share no tokens or
 * certificates. CreateAsync first tries to reach the controller on the thread pool, then hands the
 * same APIs to SessionLogic with new login and connected factories. ResolveIdentityProvider uses a
 * throwaway set only to learn a profile's provider. InitializeController checks the controller's
 * CA against the profile's fingerprint before storing it.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// <summary>Makes the session of a profile: its tokens, certificates, controller APIs and action center.</summary>
public class SessionLogicFactory(
    StatusProvider statusProvider,
    AppConfiguration appConfiguration,
    IVersionUpdateLogic versionUpdateLogic,
    ISystemInformationProvider systemInformationProvider,
    ITextCommunicationFactory vpnDriverCommunicationFactory,
    LogPackageHandler logPackageHandler,
    Func<List<SecureCertificate>> certificates)
{
    /// <summary>
    /// Ten seconds, passed to ControllerApi as its connection timeout.
    /// </summary>
    private const int ConnectionTimeoutSeconds = 10;

    /// <summary>
    /// Read on every use, so it follows the status provider's current settings.
    /// </summary>
    private AppSettings AppSettings => statusProvider.AppSettings;

    public async Task<ISessionLogic> CreateAsync(Profile profile)
    {
        // The same APIs are used for the controller check and for the session, so the certificate
        // provider checked here is the one the session receives.
        var apis = CreateControllerApis();
        // The controller is connected now when it can be; an unreachable one is tried again when the profile is selected.
        await Task.Run(() =>
        {
            try
            {
                var identityProvider = InitializeController(apis, profile);
                // A profile a configurator stored learns its provider's kind from its controller.
                if (profile.IdentityProvider == null)
                {
                    profile.IdentityProvider = identityProvider;
                    AppSettings.Setup.StoreProfile(profile);
                }
            }
            catch (Exception e)
            {
                // Every exception, including the certificate mismatch, is logged and swallowed
                // here.
                Log.Warn($"Controller of {profile.ToLogString()} not reached: {e.Message}");
            }
        }).ConfigureAwait(false);

        // One action center is shared by the login factory and the connected factory, so both put
        // their user requests in the same place.
        var actionCenter = new ActionCenter();
        return await SessionLogic.CreateAsync(
            actionCenter,
            profile,
            apis.Tokens,
            apis.DeviceClaims,
            new LoginLogicFactory(actionCenter, apis.LoginApi, AppSettings, certificates, appConfiguration.SecureStorage, profile.ExtractedId),
            new ConnectedLogicFactory(actionCenter, apis.Tokens, apis.Certificates, apis.DeviceClaims, apis.Api, systemInformationProvider,
                vpnDriverCommunicationFactory, logPackageHandler, appConfiguration.SettingsManager),
            appConfiguration,
            versionUpdateLogic,
            statusProvider,
            new SessionDetailsHandler(),
            apis.Certificates,
            AppSettings.ClientType,
            apis.Api,
            apis.LoginApi).ConfigureAwait(false);
    }

    /// <summary>The identity provider the profile names, from its controller, whose CA must match the profile's fingerprint.</summary>
    public IdentityProvider ResolveIdentityProvider(Profile profile)
    {
        var apis = CreateControllerApis();
        // The login API is disposed when done; unlike CreateAsync, a failure reaches the caller.
        using (apis.LoginApi)
        {
            return InitializeController(apis, profile);
        }
    }

    /// <summary>
    /// A CA the controller presents for the first time, checked against the profile's fingerprint, is
    /// stored for its host; a CA stored before must match the fingerprint too.
    /// </summary>
    private IdentityProvider InitializeController(ControllerApis apis, Profile profile)
    {
        apis.LoginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.ProviderName, null, out var identityProvider, out var newCertificate, out _);
        // The CA's SHA-256 thumbprint and the fingerprint are compared ignoring case; with no CA
        // loaded the thumbprint is null and cannot match a non-null fingerprint.
        if (!string.Equals(apis.Certificates.CaCertificate?.GetSha256ThumbprintLower(), profile.CaFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        // A new CA is stored only after the fingerprint check passed, keyed by host alone, so
        // every URL on that host shares it.
        if (!string.IsNullOrEmpty(newCertificate))
        {
            appConfiguration.SecureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, newCertificate);
        }
        return identityProvider;
    }

    private ControllerApis CreateControllerApis()
    {
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(appConfiguration.SecureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler(systemInformationProvider);
        var controllerApi = new ControllerApi(appConfiguration.SecureStorage, systemInformationProvider, certificateProvider, tokenProvider,
            AppSettings.Setup, deviceClaimsHandler, new OverrideSrcIpProvider(), ConnectionTimeoutSeconds);
        var loginApi = new ControllerLoginApi(controllerApi, certificateProvider, appConfiguration.SecureStorage, tokenProvider, false);
        return new ControllerApis(tokenProvider, certificateProvider, deviceClaimsHandler, controllerApi, loginApi);
    }

    /// <summary>
    /// Groups the five objects of one session so they are created and passed together.
    /// </summary>
    private record ControllerApis(TokenProvider Tokens, CertificateProvider Certificates, DeviceClaimsHandler DeviceClaims,
        ControllerApi Api, ControllerLoginApi LoginApi);
}
