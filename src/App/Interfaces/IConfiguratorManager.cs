/*
 * Contract for reading, storing and removing the controller URL, credentials, CA and
 * authentication certificates, and admin-controlled profiles.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    void ReloadConfiguration();
    Uri ControllerUrl { get; set; }
    string PreferredAuthenticationCertificateName { get; set; }

    void RemoveControllerUrl();
    void RemoveProfilesControlledByAdminCollectives();
    void RemoveCredentials();
    void RemoveCaCert(string hostname);
    void RemoveAuthenticationCertificateName();
    void StoreCredentials(Credentials credentials);
    string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

    Credentials GetCredentials();
    SecureCertificate GetAuthenticationCert();

    /// <summary>
    /// These defaults make a platform without a local computer certificate store ignore the setting
    /// and report no certificates.
    /// </summary>
    bool UseLocalComputerCertificateStore
    {
        set { }
    }

    List<SecureCertificate> GetLocalComputerCertificates()
    {
        return [];
    }
}
