/*
 * Keeps an in-memory list of profiles that mirrors the profiles held in secure storage as JSON,
 * each holding the profile link and a description of its identity provider. LoadProfiles rebuilds
 * the list from storage. StoreProfile and RemoveProfile change the list under its lock and then
 * write storage outside the lock. The CA fingerprint migration edits the stored JSON text directly
 * and leaves the in-memory list unchanged.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>The stored profiles.</summary>
public class Setup(ISecureStorage secureStorage)
{
    private readonly List<Profile> _profiles = new();

    /// <summary>The stored profiles, each with the identity provider the controller named for it.</summary>
    public List<Profile> LoadProfiles()
    {
        lock (_profiles)
        {
            // Rebuilt from scratch so that it holds exactly the stored profiles that can be read.
            _profiles.Clear();
            foreach (var id in secureStorage.FetchProfileIds())
            {
                try
                {
                    var stored = secureStorage.LoadProfile(id).ToObject<StoredProfile>();
                    var profile = Profile.FromLink(stored.Link);
                    profile.IdentityProvider = stored.Provider == null ? null : IdentityProvider.CreateDefaultProviderFromContract(stored.Provider);
                    _profiles.Add(profile);
                }
                catch (Exception e)
                {
                    // An unreadable entry is skipped and left in storage.
                    Log.Warn($"Stored profile {id} cannot be read: {e.Message}");
                }
            }
            // Returns a copy, so callers can't change the guarded list.
            return _profiles.ToList();
        }
    }

    public void StoreProfile(Profile profile)
    {
        lock (_profiles)
        {
            // A profile with the same ExtractedId is replaced rather than added a second time.
            _profiles.RemoveAll(known => known.ExtractedId == profile.ExtractedId);
            _profiles.Add(profile);
        }
        var provider = profile.IdentityProvider == null ? null : new ProviderNameObject
        {
            Id = profile.IdentityProvider.Id,
            Name = profile.IdentityProvider.Name,
            Type = profile.IdentityProvider switch { SamlProvider => "Saml", CertificateProvider => "Certificate", _ => "Credentials" },
            RedirectUrl = (profile.IdentityProvider as SamlProvider)?.RedirectUrl
        };
        secureStorage.StoreProfile(profile.ExtractedId, new StoredProfile { Link = profile.Link, Provider = provider }.ToJson());
    }

    public void RemoveProfile(Profile profile)
    {
        lock (_profiles)
        {
            // The list drops the profile by reference, while storage drops it by ExtractedId.
            _profiles.Remove(profile);
        }
        secureStorage.RemoveProfile(profile.ExtractedId);
    }

    /// <summary>No profile signs in again with remembered credentials.</summary>
    public void ClearRememberMe()
    {
        lock (_profiles)
        {
            // Only credential providers are changed, and only in memory; nothing is written to
            // storage here.
            foreach (var provider in _profiles.Select(profile => profile.IdentityProvider).OfType<CredentialProvider>())
            {
                provider.RememberMe = false;
            }
        }
    }

    /// <summary>After a CA rotation, the stored profiles name the new CA's fingerprint instead of the old one's.</summary>
    public void MigrateProfilesCaFingerprints(string fromFingerprint, string toFingerprint)
    {
        foreach (var id in secureStorage.FetchProfileIds())
        {
            var profile = secureStorage.LoadProfile(id);
            // Matches and replaces case-insensitively anywhere in the raw JSON text, and a null
            // entry is skipped.
            if (profile != null && profile.Contains(fromFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                secureStorage.StoreProfile(id, profile.Replace(fromFingerprint, toFingerprint, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    private class StoredProfile
    {
        public string Link { get; set; }
        public ProviderNameObject Provider { get; set; }
    }
}

public enum ProfileSwitching
{
    None,
    Switching,
    Done
}
