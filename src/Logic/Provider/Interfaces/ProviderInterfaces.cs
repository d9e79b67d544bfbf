using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public enum TokenValidity
{
    Uninitialized,
    Valid,
    Expiring,
    Expired
}

public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}

/// <summary>The tokens of the signed-in user and how valid they still are.</summary>
public interface ITokenProvider
{
    event Action<AuthenticationData> OnClaimsTokenUpdated;
    event Action OnClaimsTokenExpired;
    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;
    ClaimsToken ClaimsToken { get; set; }
    AuthenticationData AuthenticationData { get; set; }
    AuthorizationData AuthorizationData { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }
    EntitlementToken GetEntitlementToken(string siteName);
    bool RefreshClaimsToken(string tokenId);
    bool UpdateTokenId(string tokenId);
    void CleanUp();
}

/// <summary>The session's sites: the config to deploy and the statuses the driver reports.</summary>
public interface ISiteStatusProvider
{
    event Action<SiteConfig> OnSiteConfigUpdated;
    bool Suspended { get; }

    /// <summary>Null until there are entitlement tokens.</summary>
    SiteConfig SiteConfig { get; }
    Sites Sites { get; set; }

    /// <summary>Signed in, holding a VPN certificate and not suspended.</summary>
    bool ArePrerequisitesFulfilled();

    /// <summary>The gateways the driver is to drop; the queue is emptied.</summary>
    List<DisconnectedGateway> PopDisconnectedSites();
    void SetAllSitesDisconnected();
    void HandleGatewayConfigRelay(string siteId, GatewayConfigRelay gatewayConfigRelay);
}

/// <summary>Holds the device claims token that goes with the user's tokens to the gateways.</summary>
public interface IDeviceClaimsTokenConsumer
{
    event Action<DeviceClaimsToken> DeviceClaimsUpdated;
    DeviceClaimsToken DeviceClaimsToken { get; }
}

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();

public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;
    string CaCertificate { get; set; }
    string VpnCertificate { get; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    void CleanLoginTokens();
    SpaConfig GetSpa(EntitlementToken entitlementToken);
    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
    void RemoveClientCertificate(ControllerUrl controllerUrl);
}

/// <summary>A new key pair: its public key as PEM, and the private key to join with the signed certificate.</summary>
public sealed class KeyPair(string publicKey, RSA privateKey)
{
    public string PublicKey { get; } = publicKey;
    public RSA PrivateKey { get; } = privateKey;
}

public interface ISslProvider
{
    KeyPair GenerateKeyPair();
    /// <summary>The key pair and the certificate signed for it, as base64 PKCS#12.</summary>
    string CreateCertificate(KeyPair keyPair, string signedCertificate);
}
