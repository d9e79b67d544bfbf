using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>The applications the gateways of one site last published.</summary>
public class ClientAppSource
{
    public Dictionary<string, AppContract> Apps { get; private set; } = new();

    public void Update(AppsContract apps)
    {
        Apps = apps.Apps ?? new();
    }
}
