using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>The stored profiles.</summary>
public class Setup(ISecureStorage secureStorage)
{
    /// <summary>After a CA rotation, the stored profiles name the new CA's fingerprint instead of the old one's.</summary>
    public void MigrateProfilesCaFingerprints(string fromFingerprint, string toFingerprint)
    {
        foreach (var id in secureStorage.FetchProfileIds())
        {
            var profile = secureStorage.LoadProfile(id);
            if (profile != null && profile.Contains(fromFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                secureStorage.StoreProfile(id, profile.Replace(fromFingerprint, toFingerprint, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}

public enum ProfileSwitching
{
    Switching,
    Done
}
