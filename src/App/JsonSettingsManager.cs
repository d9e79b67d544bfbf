using System.Runtime.CompilerServices;
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>The settings as one JSON file in the working directory; every change is written at once.</summary>
public class JsonSettingsManager : ISettingsManager
{
    private readonly string _path;
    private readonly object _lock = new();
    private const string WebSection = "settings";
    private readonly Dictionary<string, JsonElement> _values;

    private readonly JsonSecureStorage _webStorage;

    /// <summary>A web client keeps its settings in the secure storage, whose content its UI keeps.</summary>
    public JsonSettingsManager(string path, bool isService = false, bool isWeb = false, JsonSecureStorage webStorage = null)
    {
        _path = path;
        _webStorage = isWeb ? webStorage : null;
        IsService = isService;
        IsWeb = isWeb;
        _values = File.Exists(path) ? File.ReadAllText(path).ToObject<Dictionary<string, JsonElement>>() : new Dictionary<string, JsonElement>();
    }

    public bool IsService { get; }
    public bool IsWeb { get; }
    public TimeoutSettings TimeoutSettings { get; } = new();
    public string ScriptsPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path))!, "scripts");

    public Uri ControllerUrl { get => Get<Uri>(); set => Set(value); }
    public bool AutoStart { get => Get<bool>(); set => Set(value); }
    public bool AutoSaml { get => Get<bool>(); set => Set(value); }
    public bool HasPendingVersionUpdate { get => Get<bool>(); set => Set(value); }
    public bool HasUserApproval { get => Get<bool>(); set => Set(value); }
    public string Profile { get => Get<string>(); set => Set(value); }
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get => Get<List<string>>() ?? new List<string>(); set => Set(value); }
    public List<string> DefaultProfiles { get => Get<List<string>>(); set => Set(value); }
    public bool PinCaching { get => Get<bool>(); set => Set(value); }
    public string ManagedAppConfig { get => Get<string>(); set => Set(value); }
    public UiControllerSettingsContract UiControllerSettings { get => Get<UiControllerSettingsContract>(); set => Set(value); }
    public bool NoIntroMessage { get => Get<bool>(); set => Set(value); }
    public string ConfirmedMessageOfTheDay { get => Get<string>(); set => Set(value); }

    public void Wipe()
    {
        lock (_lock)
        {
            _values.Clear();
            File.Delete(_path);
        }
    }

    private T Get<T>([CallerMemberName] string name = null)
    {
        if (_webStorage != null)
        {
            return _webStorage.Get(WebSection, name) is { } stored ? stored.ToObject<T>() : default;
        }
        lock (_lock)
        {
            return _values.TryGetValue(name!, out var value) ? value.Deserialize<T>() : default;
        }
    }

    private void Set<T>(T value, [CallerMemberName] string name = null)
    {
        if (_webStorage != null)
        {
            _webStorage.Set(WebSection, name, value.ToJson());
            return;
        }
        lock (_lock)
        {
            _values[name!] = JsonSerializer.SerializeToElement(value);
            File.WriteAllText(_path, _values.ToJson(Serializer.IndentedJson));
        }
    }
}
