/*
 * Contract for the client's protected store, keyed per profile, hostname or distinguished name. It
 * holds credentials, OIDC refresh tokens, onboarding cookies, current and next CA certificates,
 * client certificates, profile data and profile configurations. Default members supply a
 * credentials check built on FetchCredentials, report no certificate PIN dialogue, and provide a
 * blob import that does nothing.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    void StoreCredentials(Credentials credentials, string profileId);
    Credentials FetchCredentials(string profileId);

    /// <summary>
    /// Counts as present only when FetchCredentials returns a non-null record that is not empty by
    /// its own IsNullOrEmpty check.
    /// </summary>
    bool HasCredentials(string profileId)
    {
        var credentials = FetchCredentials(profileId);
        return credentials != null && !credentials.IsNullOrEmpty();
    }

    void RemoveCredentials(string profileId);

    string FetchOidcRefreshToken(string id);
    void StoreOidcRefreshToken(string id, string data);
    void RemoveOidcRefreshToken(string id);
    
    void StoreOnBoardingCookie(string key, string value);
    string FetchOnBoardingCookie(string key);
    
    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
    string FetchCaCertificate(string hostname, bool useSystemStore);

    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
    string FetchNextCaCertificate(string hostname);
    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);
    
    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
    string FetchClientCertificate(string distinguishedName);
    void RemoveClientCertificate(string distinguishedName);
    
    List<string> FetchProfileIds();
    void StoreProfile(string id, string data);
    string LoadProfile(string id);
    void RemoveProfile(string id);
    
    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
    IEnumerable<(string CollectiveName, string ProfileData)> GetAndDeleteProfileConfigurations();
    
    event Action OnReload;

    bool HasCertificatePinDialogue => false;

    void SaveFromBlob(string blob)
    {
    }

    void Wipe();
}
