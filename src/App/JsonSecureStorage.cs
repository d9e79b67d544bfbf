using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.App;

/// <summary>The secure storage as one JSON file (readable by its owner only) in the working directory.</summary>
public class JsonSecureStorage : ISecureStorage
{
    private const string NextCaPrefix = "next-ca:";

    private readonly string _path;
    private readonly object _lock = new();
    private Dictionary<string, Dictionary<string, string>> _sections;

    public JsonSecureStorage(string path)
    {
        _path = path;
        _sections = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
            : new Dictionary<string, Dictionary<string, string>>();
    }

    public event Action OnReload;

    /// <summary>The storage changed; its whole content is given, as a web UI keeps it.</summary>
    public event Action<string> OnChanged;

    internal string Get(string section, string key)
    {
        lock (_lock)
        {
            return _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;
        }
    }

    internal void Set(string section, string key, string value)
    {
        lock (_lock)
        {
            if (!_sections.TryGetValue(section, out var values))
            {
                _sections[section] = values = new Dictionary<string, string>();
            }
            if (value == null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
            Save();
        }
    }

    private void Save()
    {
        var blob = JsonSerializer.Serialize(_sections);
        File.WriteAllText(_path, blob);
        OnChanged?.Invoke(blob);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    public void StoreCredentials(Credentials credentials, string profileId)
    {
        Set("credentials", profileId, JsonSerializer.Serialize(new[] { credentials.Username, credentials.Password }));
    }

    public Credentials FetchCredentials(string profileId)
    {
        var stored = Get("credentials", profileId);
        var values = stored == null ? null : JsonSerializer.Deserialize<string[]>(stored);
        return values == null ? null : new Credentials(values[0], values[1]);
    }

    public void RemoveCredentials(string profileId) => Set("credentials", profileId, null);

    public string FetchOidcRefreshToken(string id) => Get("oidc", id);

    public void StoreOidcRefreshToken(string id, string data) => Set("oidc", id, data);

    public void RemoveOidcRefreshToken(string id) => Set("oidc", id, null);

    public void StoreOnBoardingCookie(string key, string value) => Set("onboarding", key, value);

    public string FetchOnBoardingCookie(string key) => Get("onboarding", key);

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => Set("ca", hostname, base64EncodedCaCertificate);

    public string FetchCaCertificate(string hostname, bool useSystemStore) => Get("ca", hostname);

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => Set("ca", NextCaPrefix + hostname, base64EncodedCaCertificate);

    public string FetchNextCaCertificate(string hostname) => Get("ca", NextCaPrefix + hostname);

    /// <summary>The next CA becomes the host's CA, and the on-boarding cookies move to the next CA's prefix.</summary>
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        lock (_lock)
        {
            var next = Get("ca", NextCaPrefix + hostname);
            if (next != null)
            {
                Set("ca", hostname, next);
                Set("ca", NextCaPrefix + hostname, null);
            }
            if (_sections.TryGetValue("onboarding", out var cookies))
            {
                foreach (var key in cookies.Keys.Where(key => key.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)).ToList())
                {
                    cookies[nextOnBoardingPrefix + key[previousOnBoardingPrefix.Length..]] = cookies[key];
                    cookies.Remove(key);
                }
                Save();
            }
        }
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => Set("certificates", distinguishedName, base64EncodedPkcs12);

    public string FetchClientCertificate(string distinguishedName) => Get("certificates", distinguishedName);

    public void RemoveClientCertificate(string distinguishedName) => Set("certificates", distinguishedName, null);

    public List<string> FetchProfileIds()
    {
        lock (_lock)
        {
            return _sections.TryGetValue("profiles", out var profiles) ? profiles.Keys.ToList() : new List<string>();
        }
    }

    public void StoreProfile(string id, string data) => Set("profiles", id, data);

    public string LoadProfile(string id) => Get("profiles", id);

    public void RemoveProfile(string id) => Set("profiles", id, null);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) => Set("profile-configurations", configuringCollectiveIdentifier, data);

    public IEnumerable<(string CollectiveName, string ProfileData)> GetAndDeleteProfileConfigurations()
    {
        lock (_lock)
        {
            if (!_sections.Remove("profile-configurations", out var configurations))
            {
                return [];
            }
            Save();
            return configurations.Select(pair => (pair.Key, pair.Value)).ToList();
        }
    }

    /// <summary>What is stored is read again from the file, as another writer may have changed it.</summary>
    public void Reload()
    {
        lock (_lock)
        {
            if (File.Exists(_path))
            {
                _sections = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path)) ?? new();
            }
        }
        OnReload?.Invoke();
    }

    /// <summary>The content a web UI kept takes the place of what is stored.</summary>
    public void SaveFromBlob(string blob)
    {
        lock (_lock)
        {
            _sections = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(blob) ?? new();
            Save();
        }
        OnReload?.Invoke();
    }

    public void Wipe()
    {
        lock (_lock)
        {
            _sections = new Dictionary<string, Dictionary<string, string>>();
            Save();
        }
        OnReload?.Invoke();
    }
}
