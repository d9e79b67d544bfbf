namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>A subscription to the OS's network address changes; disposing it ends it.</summary>
public interface INetworkChangeSubscription : IDisposable
{
}
