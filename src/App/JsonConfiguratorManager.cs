using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// What a configurator set for the headless service, kept in the secure storage: the controller,
/// the credentials, and the authentication certificate (from a PKCS#12 file, kept as PEM).
/// </summary>
public class JsonConfiguratorManager(JsonSecureStorage secureStorage, ISettingsManager settingsManager) : IConfiguratorManager
{
    private const string Section = "configurator";

    public Uri ControllerUrl
    {
        get => secureStorage.Get(Section, nameof(ControllerUrl)) is { } url ? new Uri(url) : null;
        set => secureStorage.Set(Section, nameof(ControllerUrl), value?.ToString());
    }

    public string PreferredAuthenticationCertificateName
    {
        get => secureStorage.Get(Section, nameof(PreferredAuthenticationCertificateName));
        set => secureStorage.Set(Section, nameof(PreferredAuthenticationCertificateName), value);
    }

    /// <summary>The stored profiles are read again, as after a change of the storage.</summary>
    public void ReloadConfiguration() => secureStorage.Reload();

    public void RemoveControllerUrl() => ControllerUrl = null;

    public void RemoveProfilesControlledByAdminCollectives() => settingsManager.ProfilesControlledByAdminCollectives = new List<string>();

    public void RemoveCredentials() => secureStorage.Set(Section, "Credentials", null);

    public void RemoveCaCert(string hostname) => secureStorage.StoreCaCertificate(hostname, null);

    public void RemoveAuthenticationCertificateName() => PreferredAuthenticationCertificateName = null;

    public void StoreCredentials(Credentials credentials) =>
        secureStorage.Set(Section, "Credentials", new[] { credentials.Username, credentials.Password }.ToJson());

    public Credentials GetCredentials() =>
        secureStorage.Get(Section, "Credentials")?.ToObject<string[]>() is [var username, var password] ? new Credentials(username, password) : null;

    /// <summary>Returns the certificate's subject.</summary>
    public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath, authenticationCertificatePassword, X509KeyStorageFlags.Exportable);
        using var key = certificate.GetRSAPrivateKey() ?? throw new FormatException("The file holds no RSA key.");
        secureStorage.Set(Section, "AuthenticationCertificate", certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
        return certificate.Subject;
    }

    public SecureCertificate GetAuthenticationCert() =>
        secureStorage.Get(Section, "AuthenticationCertificate") is { } pem ? new SecureCertificate(pem) : null;
}
