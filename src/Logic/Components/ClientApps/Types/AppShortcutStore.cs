using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>The app shortcuts the UI offers: the apps the gateways of the entitled sites published, by site.</summary>
public class AppShortcutStore
{
    public Dictionary<string, Dictionary<string, AppContract>> Apps { get; private set; } = new();

    /// <summary>The shortcuts changed.</summary>
    public event Action OnUpdated;

    public void Update(Dictionary<string, Dictionary<string, AppContract>> apps)
    {
        var changed = apps.ToJson() != Apps.ToJson();
        Apps = apps;
        if (changed)
        {
            OnUpdated?.Invoke();
        }
    }
}
