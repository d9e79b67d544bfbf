using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>The app shortcuts the UI offers: the apps the gateways of the entitled sites published, by site.</summary>
public class AppShortcutStore
{
    public Dictionary<string, Dictionary<string, AppContract>> Apps { get; private set; } = new();

    public void Update(Dictionary<string, Dictionary<string, AppContract>> apps)
    {
        Apps = apps;
    }
}
